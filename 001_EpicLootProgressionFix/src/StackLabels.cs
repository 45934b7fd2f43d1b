/*
 * Transpiles InventoryGrid.UpdateGui, and also MultiUserChest's InventoryGuiPatch.ShowItem when
 * that plugin is loaded, so the string built by string.Format("{0}/{1}", …) passes through Wrap
 * before it is used. Wrap breaks long labels after their slash.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Wraps the separator in known "current/capacity" inventory labels.
/// </summary>
internal static class StackLabels
{
  /// <summary>
  /// Labels shorter than this stay on one line; e.g. "12/50" (5 characters) is unchanged, while
  /// "1000/1000" (9) becomes "1000/" and "1000" on two lines.
  /// </summary>
  private const int WrapLength = 9;

  internal static void Initialize(Harmony harmony)
  {
    var transpiler = new HarmonyMethod(typeof(StackLabels), nameof(WrapFormatted));
    harmony.Patch(
        AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)),
        transpiler: transpiler);

    // Without the chest plugin, only the inventory grid is patched.
    if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out PluginInfo chest))
      return;

    // GetType with throwOnError true throws if the type is missing, while a missing ShowItem
    // yields null and is reported below.
    MethodInfo show = AccessTools.Method(
        chest.Instance.GetType().Assembly.GetType(
            "MultiUserChest.Patches.InventoryGuiPatch", true),
        "ShowItem");
    if (show == null)
      throw new System.InvalidOperationException(
          "MultiUserChest's pending-change labels moved.");
    harmony.Patch(show, transpiler: transpiler);
  }

  private static string Wrap(string label)
  {
    int slash = label.IndexOf('/');
    return label.Length >= WrapLength && slash >= 0
        ? label.Insert(slash + 1, "\n") : label;
  }

  private static IEnumerable<CodeInstruction> WrapFormatted(
      IEnumerable<CodeInstruction> instructions, MethodBase original)
  {
    MethodInfo format = AccessTools.Method(typeof(string), nameof(string.Format),
        new[] { typeof(string), typeof(object), typeof(object) });
    var code = instructions.ToList();
    // The first "{0}/{1}" literal anchors the search, and the first three-argument string.Format
    // call at or after it is taken as the call that builds the label.
    int format_string = code.FindIndex(code =>
        code.opcode == OpCodes.Ldstr && code.operand as string == "{0}/{1}");
    int result = format_string < 0 ? -1
        : code.FindIndex(format_string, code => code.Calls(format));
    if (result < 0)
      throw new System.InvalidOperationException(
          $"{original.DeclaringType.Name}.{original.Name} no longer formats a stack label.");

    // Wrap pops the formatted string and pushes the wrapped one, so the instructions that follow
    // need no change.
    code.Insert(result + 1, CodeInstruction.Call(typeof(StackLabels), nameof(Wrap)));
    return code;
  }
}
