/*
 * Edits the IL of the bounty list element's tooltip method so the objective uses the slay text key
 * instead of the slaymultiple key, and refuses the edit unless that key appears exactly once.
 */
using EpicLoot.Adventure;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(BountyListElement), "GetTooltip")]
    static class BountyObjectiveText
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int changes = 0;
            foreach (var instruction in instructions)
            {
                // Only a string-constant load equal to the key changes; every other instruction
                // passes through untouched.
                if (instruction.opcode == OpCodes.Ldstr &&
                    instruction.operand is string text &&
                    text == "$mod_epicloot_bounties_tooltip_slaymultiple")
                {
                    instruction.operand = "$mod_epicloot_bounties_tooltip_slay";
                    ++changes;
                }
                yield return instruction;
            }
            // Refuse a copied instruction list if upstream stops using this one-off text.
            if (changes != 1) throw new System.InvalidOperationException("EpicLoot's bounty objective text changed.");
        }
    }
}
