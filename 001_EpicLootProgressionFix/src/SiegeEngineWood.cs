/*
 * Patches that make a mounted smelter drop its queue and clear a cart's pull mass when the cart is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EpicLootProgressionFix
{
  // A smelter mounted on another piece drops its queued items when that piece is destroyed.
  [HarmonyPatch(typeof(Smelter), "Awake")]
  internal static class SiegeEngineWood
  {
    static readonly Action<Smelter> DropQueued =
      AccessTools.MethodDelegate<Action<Smelter>>(AccessTools.Method(typeof(Smelter), "OnDestroyed"));

    static void Postfix(Smelter __instance, ZNetView ___m_nview)
    {
      // GetComponentInParent also searches the smelter's own object, so skipping smelters that
      // have a WearNTear ensures the hooked WearNTear belongs to an ancestor.
      if (___m_nview == null || ___m_nview.GetZDO() == null || __instance.GetComponent<WearNTear>() != null) return;

      var parent = __instance.GetComponentInParent<WearNTear>();
      if (parent != null) parent.m_onDestroyed += () => DropQueued(__instance);
    }
  }

  [HarmonyPatch(typeof(Vagon), "OnDestroy")]
  internal static class HarnessRelease
  {
    static void Prefix(Vagon __instance, GameObject ___m_attachedObject)
    {
      // Clears the attached character's extra mass before the cart goes away, but only when this
      // cart adds pull mass.
      if (___m_attachedObject != null && __instance.m_playerExtraPullMass != 0f)
        ___m_attachedObject.GetComponent<Character>()?.SetExtraMass(0f);
    }
  }
}
