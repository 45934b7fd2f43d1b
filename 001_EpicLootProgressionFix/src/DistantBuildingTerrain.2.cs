/*
 * A Harmony postfix on ZoneSystem.CreateLocalZones that runs only on clients, and only when the
 * original reported that no zone was created. It reads the private simulation distance and calls
 * the private PokeLocalZone through a compiled delegate. It scans the (2r+1)² square of zones
 * around the reference point, which is 25 zones for r = 2. The first poke that returns true sets
 * the result and ends the scan.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // When no local zone was created, a client pokes the zones within the
    // synced simulation distance until one of them is created.
    [HarmonyPatch(typeof(ZoneSystem), "CreateLocalZones")]
    internal static class DistantBuildingTerrain
    {
        /// <summary>
        /// The field accessor is built once, so each call avoids reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, SimulationDistance> Distance =
            AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance");

        private static readonly Func<ZoneSystem, Vector2s, bool> PokeLocalZone =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));

        private static void Postfix(ZoneSystem __instance, Vector3 refPoint, ref bool __result)
        {
            // A true result from the original is kept, and a dedicated server never runs this
            // scan.
            if (__result || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            SimulationDistance simulationDistance = Distance(__instance);
            int range = simulationDistance.TotalSimulationDistance;
            Vector2s zone = ZoneSystem.GetZone(refPoint);

            // Classic distance uses the whole square, otherwise the radius.
            for (int z = zone.y - range; z <= zone.y + range; z++)
            for (int x = zone.x - range; x <= zone.x + range; x++)
            {
                Vector2s id = new Vector2s(x, z);
                // The && short-circuits, so PokeLocalZone is called only for zones that pass the
                // shape check.
                if ((simulationDistance.IsClassic
                        || __instance.ZonesWithinRadius(zone, id, range))
                    && PokeLocalZone(__instance, id))
                {
                    __result = true;
                    return;
                }
            }
        }
    }
}
