/*
 * Removes the logout add-on's stored data from a dead player's custom data before saving; the
 * patch applies only when that add-on is installed and runs after it.
 */
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class DeadLogoutEffects
{
  private static bool Prepare() => PluginIds.TryGet("com.orianaventure.mod.LogoutTweaks", out _);

  [HarmonyAfter("com.orianaventure.mod.LogoutTweaks")]
  [HarmonyPriority(Priority.Last)]
  private static void Prefix(Player __instance)
  {
    if (__instance.IsDead()) __instance.m_customData.Remove("VV_LogoutData");
  }
}
