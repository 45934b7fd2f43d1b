/*
 * Postfixes the crafting plugin's TutorialOverlay.Update so that, as soon as its tutorialActive
 * flag reads false, the overlayImage darkening is disabled. Initialize resolves the type and both
 * fields by name; it does nothing without the plugin and throws when Update cannot be found.
 */
using System;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
  // The tutorial's darkening overlay can stay up after the tutorial itself has ended. Once the
  // tutorial is no longer active, put it down.
  internal static class CraftingTutorialOverlay
  {
    private static AccessTools.FieldRef<object, bool> running;
    private static AccessTools.FieldRef<object, Image> darkening;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
      if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var plugin))
      {
        return;
      }
      var engine = plugin.Instance.GetType().Assembly.GetType("TutorialOverlay");
      var update = engine == null ? null : AccessTools.Method(engine, "Update", Type.EmptyTypes);
      if (update == null)
      {
        throw new InvalidOperationException("AAA_Crafting's tutorial moved.");
      }
      running = AccessTools.FieldRefAccess<bool>(engine, "tutorialActive");
      darkening = AccessTools.FieldRefAccess<Image>(engine, "overlayImage");
      harmony.Patch(update, postfix: new HarmonyMethod(typeof(CraftingTutorialOverlay), nameof(HideWhenEnded)));
      log.LogInfo("AAA_Crafting's tutorial darkening hides when the tutorial ends.");
    }

    private static void HideWhenEnded(object __instance)
    {
      // Runs after every Update, so the overlay stays untouched while the tutorial is active.
      if (running(__instance))
      {
        return;
      }
      var image = darkening(__instance);
      // A null image is skipped, and the enabled check avoids setting the flag again on every
      // frame.
      if (image != null && image.enabled)
      {
        image.enabled = false;
      }
    }
  }
}
