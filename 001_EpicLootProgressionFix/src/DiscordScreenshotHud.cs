/*
 * Lets the bot's screenshot HUD hide and restore run only while a HUD exists, and lets a restore
 * run only after this patch allowed a hide.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace EpicLootProgressionFix;

// Hide the HUD only when it exists, and restore it only after this patch saw it hidden.
[HarmonyPatch]
internal static class DiscordScreenshotHud
{
  private static bool hidden;

  private static bool Prepare() => DiscordBot.Installed;

  private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(DiscordBot.Screenshot, "HideHud") ??
      throw new InvalidOperationException("DiscordBot's HUD hiding changed.");
    yield return AccessTools.Method(DiscordBot.Screenshot, "ShowHud") ??
      throw new InvalidOperationException("DiscordBot's HUD restoring changed.");
  }

  private static bool Prefix(System.Reflection.MethodBase __originalMethod)
  {
    if (Hud.instance == null) return false;
    if (__originalMethod.Name == "HideHud")
      return hidden = true;
    // Returning false skips the original. A ShowHud with no recorded hide is therefore dropped and
    // leaves hidden false.
    if (!hidden) return false;
    hidden = false;
    return true;
  }
}
