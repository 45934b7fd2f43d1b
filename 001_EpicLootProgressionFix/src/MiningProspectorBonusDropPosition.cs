/*
 * Moves bonus mining drops to the point where a player's pickaxe struck. The prefix on both rock
 * hit methods computes a strike position. The StarLevelSystem drop dispatcher prefix and
 * EpicLoot's mining IncreaseDrop prefix read it to override their drop position. The finalizer
 * restores the previous value even after an exception, so nested hits don't leak it.
 */
using System.Collections.Generic;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class MiningDropPosition
{
    internal static Vector3? StrikePosition;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.DamageArea));
        yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
    }

    private static void Prefix(HitData hit, out Vector3? __state)
    {
        __state = StrikePosition;
        StrikePosition = null;
        // Only player hits with pickaxe damage get a position. Any other hit leaves it null, so
        // drops keep their own spot.
        if (hit?.GetAttacker() is not Player player || hit.m_damage.m_pickaxe <= 0f) return;
        Vector3 strike = hit.m_dir.sqrMagnitude > 0f ? hit.m_dir.normalized :
            (hit.m_point - player.GetCenterPoint()).normalized;
        // The drop point is pulled half a unit back along the strike direction and lifted
        // slightly. When the hit has no direction, the player-to-point direction is used instead.
        StrikePosition = hit.m_point - strike * 0.5f + Vector3.up * 0.2f;
    }

    private static void Finalizer(Vector3? __state) => StrikePosition = __state;
}

[HarmonyPatch]
internal static class MiningScaledDropPosition
{
    /// <summary>
    /// The patch applies only when StarLevelSystem is installed, and TargetMethod throws if its
    /// dispatcher type or method cannot be found.
    /// </summary>
    private static bool Prepare() => StarLevelSystem.Installed;

    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Loot.LootPerformanceChanges"),
            "DropItemsPreferAsync") ?? throw new System.InvalidOperationException(
            "StarLevelSystem's item drop dispatcher changed.");

    private static void Prefix(ref Vector3 __0)
    {
        // The first argument is replaced only while a pickaxe hit is being handled.
        if (MiningDropPosition.StrikePosition is Vector3 strike) __0 = strike;
    }
}

[HarmonyPatch(typeof(IncreaseDrop), nameof(IncreaseDrop.TryDropExtraItems))]
internal static class MiningBonusDropPosition
{
    private static void Prefix(IncreaseDrop __instance, ref Vector3 objPosition)
    {
        if (__instance is IncreaseMiningDrop && MiningDropPosition.StrikePosition is Vector3 strike)
            objPosition = strike;
    }
}
