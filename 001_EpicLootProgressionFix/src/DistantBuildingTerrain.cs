/*
 * Extends local zone creation on clients and hosts, but not dedicated servers. After the game's
 * own pass, it pokes every loaded zone within the total simulation distance of the reference zone.
 * That area is a square in classic mode and the game's radius test otherwise.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix;

// Keep every loaded zone within the total simulation distance of the reference point active.
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateLocalZones))]
internal static class DistantBuildingTerrain
{
  private static ZoneSystem bound;
  private static Func<Vector2s, bool> isLoaded;

  private static readonly AccessTools.FieldRef<ZoneSystem, SimulationDistance> Distance =
    AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance");
  private static readonly Func<ZoneSystem, Vector2s, bool> PokeLocalZone =
    AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));
  private static readonly FieldInfo Zones = AccessTools.Field(typeof(ZoneSystem), "m_zones");

  private static void Postfix(ZoneSystem __instance, Vector3 refPoint, ref bool __result)
  {
    if (!ZNet.instance || ZNet.instance.IsDedicated()) return;
    // ContainsKey on the zone dictionary is bound once per zone system instance and bound again
    // when the instance changes.
    if (bound != __instance)
    {
      bound = __instance;
      isLoaded = (Func<Vector2s, bool>)Delegate.CreateDelegate(typeof(Func<Vector2s, bool>), Zones.GetValue(__instance), "ContainsKey");
    }

    SimulationDistance distance = Distance.Invoke(__instance);
    int radius = distance.TotalSimulationDistance;
    Vector2s center = ZoneSystem.GetZone(refPoint);
    // The loop covers (2 * radius + 1)^2 zones, so a radius of 2 checks 25.
    for (int zone_y = center.y - radius; zone_y <= center.y + radius; ++zone_y)
      for (int zone_x = center.x - radius; zone_x <= center.x + radius; ++zone_x)
      {
        var zone = new Vector2s(zone_x, zone_y);
        if (!distance.IsClassic && !__instance.ZonesWithinRadius(center, zone, radius, true))
          continue;
        // Loaded zones are always poked. Unloaded zones are poked only while __result is false, so
        // after the first success no further new zone is created in this pass.
        if (isLoaded.Invoke(zone) || !__result)
          if (PokeLocalZone.Invoke(__instance, zone))
            __result = true;
      }
  }
}
