/*
 * Makes the game's own block power and deflection calculations use the as-if-equipped hand
 * override when they run for the item whose tooltip is being built. The prefix saves the override
 * it replaced, or for other items the current one unchanged, and the finalizer always restores it.
 */
namespace EpicLootProgressionFix;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Like <see cref="MagicTooltipContext"/> for the game's own block power and deflection readings:
/// for the item whose tooltip is being built they run as if it were equipped; other items keep
/// the current hand override.
/// </summary>
[HarmonyPatch]
internal static class NativeTooltipBlockContext
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ItemDrop.ItemData), "GetBlockPowerTooltip");
        yield return AccessTools.Method(typeof(ItemDrop.ItemData), "GetBaseBlockPower",
            new[] { typeof(int) });
        yield return AccessTools.Method(typeof(ItemDrop.ItemData), "GetDeflectionForce",
            new[] { typeof(int) });
    }

    static void Prefix(ItemDrop.ItemData __instance, out HandOverride.Hands __state)
    {
        // Like the Epic Loot tooltip patches, this keeps AsIfEquipped's return value as the
        // override to put back afterwards.
        __state = WeaponTooltipRange.Item == __instance
            ? WeaponTooltip.AsIfEquipped(__instance)
            : HandOverride.Active;
        // While any tooltip item is set, an unset parry choice is read as no parry, even for calls
        // on other items.
        if (WeaponTooltipRange.Item != null && HandOverride.Active is { Parry: null })
            HandOverride.Active.Parry = false;
    }

    static void Finalizer(HandOverride.Hands __state) => HandOverride.Active = __state;
}
