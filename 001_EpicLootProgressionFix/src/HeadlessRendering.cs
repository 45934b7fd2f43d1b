/*
 * On a server with no graphics device, skips the ambient occlusion effect's OnEnable and disables
 * that effect. It also skips the main menu's character preview setup.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(AmplifyOcclusionEffect), "OnEnable")]
internal static class HeadlessRendering {
  static bool Prefix(AmplifyOcclusionEffect __instance) {
    if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) return true;
    __instance.enabled = false;
    return false;
  }
}

[HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
internal static class HeadlessCharacterPreview {
  static bool Prefix() => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
}
