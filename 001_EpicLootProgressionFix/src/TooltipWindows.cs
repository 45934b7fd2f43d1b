/*
 * Tracks the tooltip window that UITooltip has open and the prefab it was built from. Before a
 * hover starts, an open window built from a different prefab is hidden so the new tooltip can
 * build its own. After the hover, a newly opened window is recorded together with its prefab.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class TooltipWindows
{
  private static GameObject window;
  private static GameObject template;

  private static readonly AccessTools.FieldRef<GameObject> Open =
    AccessTools.StaticFieldRefAccess<GameObject>(
      AccessTools.Field(typeof(UITooltip), "m_tooltip"));

  internal static void Replace(UITooltip tooltip)
  {
    GameObject open = Open();
    // A window this class did not record, or one built from the same prefab, is left open.
    if (open && open == window && template != tooltip.m_tooltipPrefab)
    {
      UITooltip.HideTooltip();
    }
  }

  [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
  [HarmonyPrefix]
  private static void Opening(UITooltip __instance)
  {
    Replace(__instance);
  }

  [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
  [HarmonyPostfix]
  private static void Opened(UITooltip __instance)
  {
    GameObject open = Open();
    if (open != window)
    {
      window = open;
      template = __instance.m_tooltipPrefab;
    }
  }
}
