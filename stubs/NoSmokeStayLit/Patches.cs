// Stand-in for the NoSmokeStayLit plug-in: its patches on fireplaces and smelters.
using HarmonyLib;
using UnityEngine;

namespace NoSmokeStayLit.Patches
{
    public static class KeepFueledPatch
    {
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
        public static class Fireplace_UpdateFireplace_Patch
        {
            // Refills a listed fire every update.
            public static void Postfix(Fireplace __instance, ZNetView ___m_nview)
            {
                if (___m_nview != null && ___m_nview.IsValid() && ___m_nview.IsOwner() && Configs.ConfigCheck(__instance.name))
                    ___m_nview.GetZDO().Set(ZDOVars.s_fuel, __instance.m_maxFuel);
            }
        }
    }

    public static class Interface_Patch
    {
        private static string ToggleLine() => "\n[<color=yellow><b>" + Configs.stationToggleKey.Value + "</b></color>] Toggle keep lit";

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        public static class Fireplace_GetHoverText_Patch
        {
            public static void Postfix(Fireplace __instance, ref string __result)
            {
                if (Configs.ConfigCheck(__instance.name))
                    __result += ToggleLine();
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
        public static class Smelter_GetHoverTextFuel_Patch
        {
            public static void Postfix(Smelter __instance, ref string __result)
            {
                if (Configs.ConfigCheck(__instance.name))
                    __result += ToggleLine();
            }
        }
    }
}
