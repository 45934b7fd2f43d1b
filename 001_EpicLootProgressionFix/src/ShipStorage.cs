/*
 * Before Container.Awake, sets ship containers to 4 rows for Karve and VikingShip, and to 10×5 for
 * VikingShip_Ashlands; other ships keep their sizes.
 */
using HarmonyLib;
using UnityEngine;
using static EpicLootProgressionFix.Plugin;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ShipStorage
{
  private static void Prefix(Container __instance)
  {
    Ship ship = __instance.GetComponentInParent<Ship>();
    // Containers that have no Ship above them are left alone.
    if (!ship) return;
    switch (Utils.GetPrefabName(ship.gameObject))
    {
      case "Karve" or "VikingShip": __instance.m_height = 4; break;
      case "VikingShip_Ashlands":
        __instance.m_width = 10;
        __instance.m_height = 5;
        break;
    }
  }
}
