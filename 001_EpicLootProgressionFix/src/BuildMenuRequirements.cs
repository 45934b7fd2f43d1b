using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Refreshes the requirement display of the visible build menu piece buttons
/// at most every 0.2 seconds.
/// </summary>
[HarmonyPatch(typeof(BuildUi), "Update")]
internal static class BuildMenuRequirements
{
  private static float nextRefresh;

  private static void Postfix(List<BuildUiPieceButton> ___m_pieceButtons)
  {
    if (Time.unscaledTime < nextRefresh) { return; }
    nextRefresh = Time.unscaledTime + 0.2f;

    foreach (BuildUiPieceButton button in ___m_pieceButtons)
    {
      if (button.gameObject.activeInHierarchy) { button.UpdateRequirements(); }
    }
  }
}

/// <summary>
/// While the living player is in place mode without a doodad controller and no hover
/// creature was found, the game's hover-object search supplies one, so its health bar shows.
/// </summary>
[HarmonyPatch(typeof(Player), "GetHoverCreature")]
internal static class BuildToolHealthBars
{
  private static readonly HoverSearch FindHoverObject =
    AccessTools.MethodDelegate<HoverSearch>(AccessTools.Method(typeof(Player), "FindHoverObject"));
  private delegate void HoverSearch(Player player, out GameObject hoveredObject,
                                    out Character hoveredCreature);

  private static void Postfix(Player __instance, ref Character __result)
  {
    if (__result || !__instance.InPlaceMode() || __instance.IsDead()
        || __instance.GetDoodadController() != null) { return; }

    FindHoverObject(__instance, out _, out __result);
  }
}
