/*
 * Makes Epic Loot's damage, block and knockback tooltip gatherers compute their values as though
 * the item were equipped. Each gatherer's prefix installs an as-if-equipped hand override and
 * keeps the one it replaced as Harmony state. The finalizer puts that back even when the gatherer
 * throws. The reflected gatherer type and its item and data fields are shared with the backstab
 * patch.
 */
namespace EpicLootProgressionFix;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Runs Epic Loot's damage, block and knockback tooltip gatherers as if the item were equipped,
/// and restores the previous hand override afterwards.
/// </summary>
[HarmonyPatch]
internal static class MagicTooltipContext
{
    /// <summary>
    /// Passing true makes GetType throw if the type is absent, so a missing gatherer fails when
    /// this class initialises rather than later.
    /// </summary>
    internal static readonly System.Type Gatherer = typeof(EpicLoot.ItemTooltip).Assembly
        .GetType("EpicLoot.TooltipGatherer", true);
    internal static readonly System.Type Renderer = typeof(EpicLoot.ItemTooltip).Assembly
        .GetType("EpicLoot.TooltipRenderer", true);
    internal static readonly FieldInfo Item = AccessTools.Field(Gatherer, "item");
    internal static readonly FieldInfo Data = AccessTools.Field(Gatherer, "data");

    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string method in
            new[] { "GatherDamages", "GatherBlockArmor", "GatherBlockForceAndParry", "GatherKnockback" })
            yield return AccessTools.Method(Gatherer, method);
    }

    // An unset parry choice is read as no parry while the gatherers run.
    static void Prefix(object __instance, out HandOverride.Hands __state)
    {
        __state = WeaponTooltip.AsIfEquipped((ItemDrop.ItemData)Item.GetValue(__instance));
        if (HandOverride.Active is { Parry: null })
            HandOverride.Active.Parry = false;
    }

    static void Finalizer(HandOverride.Hands __state) => HandOverride.Active = __state;
}
