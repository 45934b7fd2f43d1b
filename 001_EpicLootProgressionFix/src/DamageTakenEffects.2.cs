/*
 * Stops two EpicLoot damage-taken hooks from acting on fall damage. Both targets are found by type
 * name in EpicLoot's assembly, and Initialize throws if either is missing. SkipFall pre-empts the
 * shared character RPC damage prefix, and NotForFalls gates the player post-armor postfix.
 */
using System;
using System.Reflection;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Fall damage bypasses EpicLoot's shared character RPC damage prefix and its player post-armor postfix.
internal static class DamageTakenEffects
{
    internal static void Initialize(Harmony harmony)
    {
        Assembly assembly = typeof(ModifyDamage).Assembly;
        MethodInfo? skip = AccessTools.Method(assembly
            .GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterRpcDamagePatch")!, "Prefix");
        MethodInfo? immunity = AccessTools.Method(assembly
            .GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedPlayerPostArmorDamagePatch")!, "Postfix");
        if (skip is null || immunity is null)
            throw new InvalidOperationException("EpicLoot's damage-taken effects moved.");
        harmony.Patch(skip, prefix: new HarmonyMethod(typeof(DamageTakenEffects), nameof(SkipFall)));
        harmony.Patch(immunity, prefix: new HarmonyMethod(typeof(DamageTakenEffects), nameof(NotForFalls)));
    }

    /// <summary>
    /// For a fall, sets EpicLoot's prefix result to true without running it, so as a Harmony prefix
    /// it lets the patched game method continue; other hits and null run it normally.
    /// </summary>
    private static bool SkipFall(HitData hit, ref bool __result)
    {
        if (hit is null || hit.m_hitType != HitData.HitType.Fall)
            return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Returning false skips EpicLoot's postfix for falls; null hits still run it.
    /// </summary>
    private static bool NotForFalls(HitData hit) => hit is null || hit.m_hitType != HitData.HitType.Fall;
}
