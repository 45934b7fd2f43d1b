/*
 * Changes how the other plugin's inventory screen prints armor, so the value shows at most two
 * decimals and no trailing zeros. Initialize patches the plugin's armor method only when that
 * plugin is loaded. The transpiler rewrites its single parameterless float.ToString call into
 * ToString with the format 0.##.
 */
using HarmonyLib;
using System;
using System.Linq;

namespace EpicLootProgressionFix;

internal static class ArmorDisplay
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("MK_BetterUI", out var armor)) return;
        var type = armor.Instance.GetType().Assembly.GetType("BetterUI.GameClasses.BetterInventoryGui");
        var target = type == null ? null : AccessTools.Method(type, "PatchArmor");
        // Throws rather than leave the display silently unpatched.
        if (target == null)
            throw new InvalidOperationException("BetterUI's inventory armor display moved.");
        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ArmorDisplay), nameof(FormatArmor)));
    }

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> FormatArmor(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var raw = AccessTools.Method(typeof(float), nameof(float.ToString), Type.EmptyTypes);
        var formatted = AccessTools.Method(typeof(float), nameof(float.ToString), new[] { typeof(string) });
        var matches = code.Where(instruction => instruction.Calls(raw)).ToList();
        if (matches.Count != 1) throw new InvalidOperationException(
            "BetterUI's armor number conversion changed.");
        var call = matches[0];
        var operand = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldstr, "0.##");
        // The format string is pushed just before the call and takes over the call's labels, so a
        // branch that jumped to the call now pushes the argument first. With 0.##, 12.3456 prints
        // as 12.35 and 12.0 prints as 12.
        code.Insert(code.IndexOf(call), operand.MoveLabelsFrom(call));
        call.operand = formatted;
        return code;
    }
}
