/*
 * Makes the comfort add-on's hammer chip show the comfort a piece would add, not the piece's raw
 * comfort value. Initialize resolves the chip's Apply method and the Delta getter of the add-on's
 * classification type, then installs LabelWithGain as a transpiler. The transpiler looks for the
 * single ldarg.1, m_comfort-by-address, int.ToString sequence. It replaces that sequence with
 * loading the classification local's address, calling Delta, and formatting the result through
 * Gain. Anything other than exactly one match, or the absence of such a local, throws instead of
 * patching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    static class ComfortChipGain
    {
        /// <summary>
        /// Both fields are set by Initialize before Harmony runs the transpiler, which reads them.
        /// </summary>
        static System.Type classification;
        static MethodInfo gain;

        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet(PluginIds.ComfortMe, out var plugin))
                return;
            var loaded = plugin.Instance.GetType().Assembly;
            var badge = loaded.GetType("ComfortMe.BuildHudBadge");
            classification = loaded.GetType("ComfortMe.ComfortClassification");
            var apply = badge == null ? null : AccessTools.Method(badge, "Apply");
            gain = classification == null ? null : AccessTools.PropertyGetter(classification, "Delta");
            if (apply == null || gain == null)
                throw new InvalidOperationException("ComfortMe's chip moved.");
            harmony.Patch(apply, null, null,
                new HarmonyMethod(typeof(ComfortChipGain), nameof(LabelWithGain)));
            log.LogInfo("ComfortMe's hammer chips show how much each piece would raise comfort.");
        }

        static IEnumerable<CodeInstruction> LabelWithGain(IEnumerable<CodeInstruction> instructions)
        {
            var comfort = AccessTools.Field(typeof(Piece), "m_comfort");
            var text = AccessTools.Method(typeof(int), "ToString", Type.EmptyTypes);
            var code = instructions.ToList();
            // The range starts at 1 and ends one short of the last index, so index - 1 and index +
            // 1 stay in bounds.
            var loads = Enumerable.Range(1, code.Count - 2).Where(index =>
                code[index - 1].IsLdarg(1) && code[index].LoadsField(comfort, true) &&
                code[index + 1].Calls(text)).ToList();
            // Takes the first ldloca of a classification local; Delta is then called on that
            // local's address.
            var load = code.FirstOrDefault(instruction =>
                (instruction.opcode == OpCodes.Ldloca_S || instruction.opcode == OpCodes.Ldloca) &&
                instruction.operand is LocalBuilder local && local.LocalType == classification);
            if (loads.Count != 1 || load == null)
                throw new InvalidOperationException("ComfortMe's chip label changed.");
            // Edits three instructions in place, so their labels and count are kept. The field was
            // loaded by address because the instance call int.ToString needs one. Delta returns
            // the int by value, which is why the static Gain replaces that instance call.
            var index = loads[0];
            code[index - 1].opcode = load.opcode;
            code[index - 1].operand = load.operand;
            code[index].opcode = OpCodes.Call;
            code[index].operand = gain;
            code[index + 1].operand = AccessTools.Method(typeof(ComfortChipGain), nameof(Gain));
            return code;
        }

        /// <summary>
        /// A negative gain shows as zero; for example, -2 becomes "0".
        /// </summary>
        static string Gain(int delta) => Math.Max(delta, 0).ToString();
    }
}
