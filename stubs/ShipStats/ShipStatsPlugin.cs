// Stand-in for the ShipStats plug-in: its plug-in class and its rudder panel.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShipStats
{
    [BepInPlugin("Azumatt.ShipStats", "ShipStats", "1.0.8")]
    public class ShipStatsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Azumatt.ShipStats").PatchAll(typeof(ShipStatsPlugin).Assembly);
        }
    }

    // Makes the rudder panel beside the HUD.
    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class HudAwakePatch
    {
        public static GameObject Go;

        public static void Postfix(Hud __instance)
        {
            Go = new GameObject("ShipStatsPanel");
            Go.transform.SetParent(__instance.transform, false);
            Go.SetActive(false);
        }
    }

    // Shows the panel when the local player boards a ship.
    [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerEnter))]
    public static class ShipOnTriggerEnterPatch
    {
        public static void Postfix(Collider collider)
        {
            if (HudAwakePatch.Go && collider.GetComponent<Player>() == Player.m_localPlayer)
                HudAwakePatch.Go.SetActive(true);
        }
    }

    // Hides the panel when the local player leaves a ship or the ship is gone.
    [HarmonyPatch]
    public static class ShipOnTriggerExitDestroyedPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerExit))]
        public static void Postfix1(Collider collider)
        {
            if (HudAwakePatch.Go && collider.GetComponent<Player>() == Player.m_localPlayer)
                HudAwakePatch.Go.SetActive(false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "OnDestroy")]
        public static void Postfix2()
        {
            if (HudAwakePatch.Go)
                HudAwakePatch.Go.SetActive(false);
        }
    }
}
