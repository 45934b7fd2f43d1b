/*
 * Removes the crafting-timer check from InventoryGui.Update so the inventory keys still work while
 * a craft is in progress.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLootProgressionFix;

/// <summary>Removes the inventory update's crafting-timer check so its keys keep working while an item is being crafted.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class CraftingCloseKeys
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var source = instructions.ToList();
        var craftTimer = AccessTools.Field(typeof(InventoryGui), nameof(InventoryGui.m_craftTimer));
        // The expected pattern is: load this, load m_craftTimer, load 0, branch if
        // greater-or-equal or unordered. That branch skips the key handling whenever the timer is
        // not negative.
        int start = source.FindIndex(instruction => instruction.LoadsField(craftTimer));
        if (start < 1 || source.FindLastIndex(instruction => instruction.LoadsField(craftTimer)) != start ||
            start + 2 >= source.Count || !source[start - 1].IsLdarg(0) || !source[start + 1].Is(System.Reflection.Emit.OpCodes.Ldc_R4, 0f) ||
            source[start + 2].opcode != System.Reflection.Emit.OpCodes.Bge_Un && source[start + 2].opcode != System.Reflection.Emit.OpCodes.Bge_Un_S)
        {
            throw new InvalidOperationException("Valheim's inventory keys changed; expected one crafting check.");
        }

        // The four instructions become Nop instead of being removed, so the instruction count and
        // any branch labels on them stay valid.
        for (int i = start - 1; i <= start + 2; i++)
        {
            source[i].opcode = System.Reflection.Emit.OpCodes.Nop;
            source[i].operand = null;
        }

        return source;
    }
}
