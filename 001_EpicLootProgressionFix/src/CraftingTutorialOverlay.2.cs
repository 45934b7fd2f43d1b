/*
 * Patches AAA_Crafting's TutorialOverlay.Update with a postfix that turns off its overlay image
 * whenever the tutorial flag is false, so the darkening cannot stay on screen after the tutorial.
 * Missing plugin skips the patch; a missing Update method throws.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

// Hides AAA_Crafting's tutorial darkening image once the tutorial is no
// longer active.
static class CraftingTutorialOverlay
{
    static AccessTools.FieldRef<object, bool> running;
    static AccessTools.FieldRef<object, Image> darkening;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var provider)) return;
        var type = provider.Instance.GetType().Assembly.GetType("TutorialOverlay");
        var update = type == null ? null : AccessTools.Method(type, "Update", System.Type.EmptyTypes);
        if (update == null) throw new System.InvalidOperationException("AAA_Crafting's tutorial moved.");
        running = AccessTools.FieldRefAccess<bool>(type, "tutorialActive");
        darkening = AccessTools.FieldRefAccess<Image>(type, "overlayImage");
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(CraftingTutorialOverlay), nameof(HideWhenEnded)));
        log.LogInfo("AAA_Crafting's tutorial darkening hides when the tutorial ends.");
    }

    static void HideWhenEnded(object __instance)
    {
        // While tutorialActive is true the image is left as the tutorial set it.
        if (running(__instance)) return;
        var image = darkening(__instance);
        // Disabling only when enabled avoids touching the image every frame.
        if (image != null && image.enabled) image.enabled = false;
    }
}
