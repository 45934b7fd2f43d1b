/*
 * Adjusts cooking station hover text. When BetterUI is loaded, Initialize patches its
 * cooking-station tooltip so that slot contents are read on any valid network view rather than
 * only on the owner, and it throws if that method cannot be found. Separately, stations with no
 * fully-cooked tooltip get a default label in Awake.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class CookingTooltips {
  internal static void Initialize(Harmony harmony) {
    if (!PluginIds.TryGet("MK_BetterUI", out var plugin))
      return;
    var owner = plugin.Instance.GetType().Assembly.GetType("BetterUI.Patches.HoverText");
    var native = owner == null ? null : AccessTools.Method(owner, "PatchCookingStation");
    if (native == null)
      throw new InvalidOperationException("BetterUI's cooking tooltip moved.");
    // BetterUI reads the cooking slots only on the owner; let any valid view read them.
    harmony.Patch(native, transpiler: new HarmonyMethod(
      typeof(CookingTooltips),
      nameof(ReadSyncedSlots)));
  }

  [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
  [HarmonyPostfix]
  private static void RestoreActionLabel(CookingStation __instance) {
    if (string.IsNullOrEmpty(__instance.m_fullyCookedTooltip))
      __instance.m_fullyCookedTooltip = "Take item";
  }

  /// <summary>
  /// Requires exactly one IsOwner call and swaps it for IsValid; both are bool instance methods on
  /// ZNetView, so the stack shape is unchanged.
  /// </summary>
  private static IEnumerable<CodeInstruction> ReadSyncedSlots(IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    var isOwner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
    var readers = code.Where(instruction => instruction.Calls(isOwner)).ToList();
    if (readers.Count != 1)
      throw new InvalidOperationException("BetterUI's cooking tooltip ownership check changed.");
    readers[0].operand = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsValid));
    return code;
  }
}
