/*
 * Patches SE_Cozy.UpdateStatusEffect so that each read of m_delay passes through EffectiveDelay.
 * EffectiveDelay scales the delay by Plugin.RestedDelayMultiplier only when the granted status
 * effect is Rested.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // Lengthen the delay before a cozy status grants Rested by the configured multiplier.
    [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.UpdateStatusEffect))]
    internal static class RestedDelay
    {
        private static float EffectiveDelay(float original, SE_Cozy resting) =>
            resting.m_statusEffect == "Rested" ? original * Plugin.RestedDelayMultiplier.Value : original;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var delay = AccessTools.Field(typeof(SE_Cozy), nameof(SE_Cozy.m_delay));
            var changes = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, delay))
                    continue;
                // After the delay is loaded, Ldarg_0 pushes the SE_Cozy, and the call takes both
                // values and leaves the scaled float where the delay was. With a delay of 10 and a
                // multiplier of 2, the comparison uses 20.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(RestedDelay), nameof(EffectiveDelay)));
                changes++;
            }
            // Any count other than one throws, so the patch fails rather than scaling the wrong
            // value or none.
            if (changes != 1)
                throw new System.InvalidOperationException("Valheim's resting delay changed; expected one delay comparison.");
        }
    }
}
