/*
 * Lengthens only the Rested effect's waiting time by inserting a call right after
 * UpdateStatusEffect reads m_delay. Other cozy effects keep their delay.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using static HarmonyLib.AccessTools;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.UpdateStatusEffect))]
    internal static class RestedDelay
    {
        private static float EffectiveDelay(float original, SE_Cozy resting) =>
            resting.m_statusEffect == "Rested" ? original * Plugin.RestedDelayMultiplier.Value : original;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var delay = Field(typeof(SE_Cozy), nameof(SE_Cozy.m_delay));
            var changes = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, delay))
                {
                    continue;
                }

                // The delay is already on the stack, so pushing this and then calling matches
                // EffectiveDelay(float, SE_Cozy) and leaves the adjusted float. For example, with
                // a multiplier of 2, a delay of 20 becomes 40.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call,
                    Method(typeof(RestedDelay), nameof(EffectiveDelay)));
                changes++;
            }

            // This check runs only after every instruction has been yielded, when enumeration
            // ends.
            if (changes != 1)
            {
                throw new System.InvalidOperationException("Valheim's resting delay changed; expected one delay comparison.");
            }
        }
    }
}
