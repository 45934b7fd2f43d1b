/*
 * A postfix on Heightmap.GetLodHideDistance replaces the hide distance with the zone diagonal
 * times the synced simulation distance, on clients only.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Terrain stays visible across the whole synced simulation distance.
    [HarmonyPatch(typeof(Heightmap), "GetLodHideDistance")]
    internal static class DistantTerrainVisibility
    {
        private static void Postfix(ref float __result)
        {
            if (ZNet.instance == null || ZoneSystem.instance == null || ZNet.instance.IsDedicated()) return;
            int range = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance;
            float zoneSize = ZoneSystem.instance.m_zoneSize;
            // For a range of 4 and 64 m zones, the result is 4 × √8192 ≈ 4 × 90.5 = 362 m. The Max
            // keeps at least one diagonal when the range is zero.
            __result = Mathf.Max(1, range) * Mathf.Sqrt(zoneSize * zoneSize * 2f);
        }
    }
}
