/*
 * Makes EpicLoot's tooltip compute a magic item's weight with GetWeight(-1) instead of passing the
 * full stack size. The transpiler needs exactly one load of m_maxStackSize that directly feeds
 * GetWeight and follows a load of m_shared. It throws if that pattern is missing or repeated,
 * rather than patching some other instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MagicTooltip), nameof(MagicTooltip.AddStackSizeAndWeight))]
internal static class MagicItemStackWeight
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
        var maxStack = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData),
            nameof(ItemDrop.ItemData.SharedData.m_maxStackSize));
        var weight = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight),
            [typeof(int)]);
        // The range starts at 1 because a match at index i also checks i-1 and i+1. Max keeps the
        // range empty when there are fewer than two instructions.
        var replacements = Enumerable.Range(1, Math.Max(0, code.Count - 2))
            .Where(index => code[index].LoadsField(maxStack) && code[index + 1].Calls(weight)).ToList();
        if (replacements.Count != 1 || !code[replacements[0] - 1].LoadsField(shared))
            throw new InvalidOperationException(
                "EpicLoot's magic item weight line changed; expected one full-stack weight.");
        // Turning the field load into Pop discards the SharedData reference left by the m_shared
        // load. That keeps the stack balanced before -1 is pushed as the count argument.
        code[replacements[0]].opcode = OpCodes.Pop;
        code[replacements[0]].operand = null;
        code.Insert(replacements[0] + 1, new CodeInstruction(OpCodes.Ldc_I4_M1));
        return code;
    }
}
