/*
 * Couples with the NoSmokeStayLit plugin when it is loaded. Initialize binds that plugin's
 * ConfigCheck(string) as the keep-lit test and turns its fireplace-update prefix into one that
 * skips itself. It also transpiles Fireplace.UpdateFireplace so the owner check goes through
 * OwnerBurnsFuel. For a kept-lit fire, the owner writes maximum fuel to the ZDO and the native
 * fuel-burning branch is skipped.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class KeepLitFires
{
  /// <summary>
  /// Stays null until Initialize succeeds, so IsKeptLit reports false when the plugin is absent.
  /// </summary>
  private static Func<string, bool> keepLit;

  internal static void Initialize(Harmony harmony, ManualLogSource log)
  {
    if (!PluginIds.TryGet("TastyChickenLegs.NoSmokeStayLit", out PluginInfo info)) return;
    Assembly assembly = info.Instance.GetType().Assembly;
    MethodInfo config = AccessTools.Method(assembly.GetType("NoSmokeStayLit.Patches.Configs"),
        "ConfigCheck", new[] { typeof(string) });
    MethodInfo prefix = AccessTools.Method(
        assembly.GetType("NoSmokeStayLit.Patches.KeepFueledPatch+Fireplace_UpdateFireplace_Patch"),
        "Fireplace_UpdateFireplace");
    // Signatures are checked before binding, so a changed plugin stops initialization with an
    // exception instead of being patched wrongly.
    if (config == null || !config.IsStatic || config.ReturnType != typeof(bool) || prefix == null ||
        prefix.ReturnType != typeof(void))
      throw new InvalidOperationException("NoSmokeStayLit's keep-lit fires changed.");
    keepLit = AccessTools.MethodDelegate<Func<string, bool>>(config);
    harmony.Patch(prefix, prefix: new HarmonyMethod(typeof(KeepLitFires), nameof(SkipRefuel)));
    harmony.Patch(AccessTools.Method(typeof(Fireplace), "UpdateFireplace"), transpiler:
        new HarmonyMethod(typeof(KeepLitFires), nameof(Transpiler)));
    log.LogInfo("NoSmokeStayLit's keep-lit torches stay full without changing every 2 seconds.");
  }

  private static bool SkipRefuel()
  {
    return false;
  }

  internal static bool IsKeptLit(Fireplace fire)
  {
    return keepLit?.Invoke(fire.name) ?? false;
  }

  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    return Transpilers.ReplaceOwnerCheck(instructions, typeof(Fireplace), AccessTools.Method(typeof(KeepLitFires),
        nameof(OwnerBurnsFuel)), true);
  }

  private static bool OwnerBurnsFuel(ZNetView view, Fireplace fire)
  {
    if (!view.IsOwner()) return false;
    if (!IsKeptLit(fire)) return true;
    view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
    return false;
  }
}
