using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SetSlotVisual))]
internal static class CookingSlotVisuals
{
  private static void Prefix(CookingStation __instance, int i, string item)
  {
    var slot = __instance.m_slots[i];
    Transform reused = null;

    for (var j = slot.childCount - 1; j >= 0; j--)
    {
      var child = slot.GetChild(j);
      if (item != "" && reused == null && child.name == item)
      {
        reused = child;
        continue;
      }

      // Native Destroy runs in Update(). Detach immediately so stale
      // siblings cannot hide the just-created pot or cooking visual.
      child.SetParent(null, true);
      Object.Destroy(child.gameObject);
    }
  }
}
