/*
 * Moves mining drops to where a player's pickaxe struck. While MineRock5.DamageArea or
 * MineRock.RPC_Hit runs, the prefix stores a strike position computed from the hit, and the
 * finalizer restores the previous value, so the position never outlives the call. When
 * StarLevelSystem is installed, its drop dispatcher takes that stored position in place of its own
 * first argument.
 */
namespace EpicLootProgressionFix;

using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// While a mine rock handles a player's pickaxe hit, this remembers a drop position half a meter
/// back from the hit point along the strike direction and slightly raised.
/// </summary>
[HarmonyPatch]
internal static class MiningDropPosition
{
    internal static Vector3? StrikePosition;

    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MineRock5), "DamageArea");
        yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
    }

    static void Prefix(HitData hit, out Vector3? __state)
    {
        __state = StrikePosition;
        StrikePosition = null;
        // Hits by non-players or without pickaxe damage leave the position null, so their drops
        // are not moved.
        if (hit?.GetAttacker() is not Player player || hit.m_damage.m_pickaxe <= 0f)
            return;
        // Without a hit direction, the direction from the player's center to the hit point is
        // used.
        Vector3 direction = hit.m_dir.sqrMagnitude > 0f
            ? hit.m_dir.normalized
            : (hit.m_point - player.GetCenterPoint()).normalized;
        // A hit at (0, 1, 0) struck along +x gives (-0.5, 1.2, 0).
        StrikePosition = hit.m_point - direction * 0.5f + Vector3.up * 0.2f;
    }

    static void Finalizer(Vector3? __state) => StrikePosition = __state;
}

/// <summary>
/// Makes StarLevelSystem's item drop dispatcher drop at the position remembered by
/// <see cref="MiningDropPosition"/>.
/// </summary>
[HarmonyPatch]
internal static class MiningScaledDropPosition
{
    /// <summary>
    /// The patch is applied only when StarLevelSystem is installed.
    /// </summary>
    static bool Prepare() => StarLevelSystem.Installed;

    static MethodBase TargetMethod() =>
        AccessTools.Method(StarLevelSystem.Assembly.GetType(
                "StarLevelSystem.modules.Loot.LootPerformanceChanges"),
            "DropItemsPreferAsync") ?? throw new System.InvalidOperationException(
            "StarLevelSystem's item drop dispatcher changed.");

    static void Prefix(ref Vector3 __0)
    {
        // Outside a pickaxe hit the position is null and the dispatcher's own position stands.
        if (MiningDropPosition.StrikePosition is { } position)
            __0 = position;
    }
}
