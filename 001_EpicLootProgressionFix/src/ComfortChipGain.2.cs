/*
 * Rewrites the comfort plugin's BuildHudBadge.Apply so the chip label comes from
 * ComfortClassification.Delta, clamped at zero, rather than from the piece's m_comfort. Initialize
 * resolves the types and stores them in static fields. It then patches Apply, which runs the
 * transpiler, and the transpiler reads those fields. The transpiler needs exactly one match of the
 * expected instruction pattern and throws otherwise, which stops the patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Show the comfort a piece would gain on ComfortMe's hammer chips.
/// </summary>
internal static class ComfortChipGain
{
    /// <summary>
    /// Set by Initialize before harmony.Patch calls the transpiler, which uses both fields.
    /// </summary>
    private static Type? classification;
    private static MethodInfo? gain;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("evdano.comfortme", out PluginInfo? comfortMe))
        {
            return;
        }
        Assembly author = comfortMe.Instance.GetType().Assembly;
        Type? badge = author.GetType("ComfortMe.BuildHudBadge");
        classification = author.GetType("ComfortMe.ComfortClassification");
        MethodInfo? apply = badge == null ? null : AccessTools.Method(badge, "Apply");
        gain = classification == null
            ? null
            : AccessTools.PropertyGetter(classification, "Delta");
        if (apply == null || gain == null)
        {
            throw new InvalidOperationException("ComfortMe's chip moved.");
        }
        harmony.Patch(apply, transpiler: new HarmonyMethod(
            typeof(ComfortChipGain), nameof(LabelWithGain)));
        log.LogInfo("ComfortMe's hammer chips show how much each piece would raise comfort.");
    }

    /// <summary>
    /// ComfortMe labels its chip with the piece's existing comfort value. Print the
    /// comfort the piece would add instead.
    /// </summary>
    private static IEnumerable<CodeInstruction> LabelWithGain(
        IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo comfort = AccessTools.Field(typeof(Piece), nameof(Piece.m_comfort));
        MethodInfo toString = AccessTools.Method(typeof(int), nameof(int.ToString), []);
        List<CodeInstruction> code = instructions.ToList();
        // The range 1 to Count-2 keeps index-1 and index+1 in bounds; for 10 instructions it
        // checks indices 1 to 8. Passing true to LoadsField matches ldflda, the address load used
        // when ToString is called on an int field.
        List<int> labels = Enumerable.Range(1, code.Count - 2)
            .Where(index => code[index - 1].IsLdarg(1) && code[index].LoadsField(comfort, true) &&
                            code[index + 1].Calls(toString)).ToList();
        // The first ldloca of a local of the classification type is copied, so Delta's getter runs
        // on that local, which Apply already loads by address.
        CodeInstruction? classificationRead = code.FirstOrDefault(instruction =>
            instruction.opcode == OpCodes.Ldloca_S || instruction.opcode == OpCodes.Ldloca
                ? instruction.operand is LocalBuilder local && local.LocalType == classification
                : false);
        if (labels.Count != 1 || classificationRead == null)
        {
            throw new InvalidOperationException("ComfortMe's chip label changed.");
        }
        int index = labels[0];
        // Trace of the stack: ldarg.1, ldflda m_comfort, call int.ToString becomes ldloca
        // classification, call get_Delta, call Gain. That swaps an int for an int and then gives a
        // string, so the stack depth stays the same.
        code[index - 1].opcode = classificationRead.opcode;
        code[index - 1].operand = classificationRead.operand;
        code[index].opcode = OpCodes.Call;
        code[index].operand = gain;
        // The call opcode at index+1 stays as it is; only its target changes, from int.ToString to
        // the static Gain.
        code[index + 1].operand = AccessTools.Method(typeof(ComfortChipGain), nameof(Gain));
        return code;
    }

    /// <summary>
    /// A negative delta shows as zero; -2 gives "0" and 3 gives "3".
    /// </summary>
    private static string Gain(int delta)
    {
        return Math.Max(delta, 0).ToString();
    }
}
