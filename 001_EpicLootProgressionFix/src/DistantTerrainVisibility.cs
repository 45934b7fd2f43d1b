/*
 * On non-dedicated peers, heightmap LODs now hide only beyond the synced simulation distance times
 * one zone's diagonal.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetLodHideDistance))]
internal static class DistantTerrainVisibility
{
    private static void Postfix(ref float __result)
    {
        if (ZNet.instance == null || ZoneSystem.instance == null || ZNet.instance.IsDedicated())
            return;

        int rowsFromCenter = ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance;
        float zoneSize = ZoneSystem.instance.m_zoneSize;
        // For example, with zone size 64 and 4 rows the result is 4 × √(2·64²) ≈ 362; Max keeps at
        // least one row, so a zero distance cannot collapse it to 0.
        __result = Mathf.Max(1, rowsFromCenter) * Mathf.Sqrt(zoneSize * zoneSize * 2f);
    }
}
