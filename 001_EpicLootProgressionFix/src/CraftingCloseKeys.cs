/*
 * Transpiles InventoryGui.Update to neutralize the one branch that compares m_craftTimer with 0,
 * so the inventory's keys are handled while a craft is running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>Lets the inventory's keys be handled while a craft is in progress.</summary>
[HarmonyPatch(typeof(InventoryGui), "Update")]
internal static class CraftingCloseKeys
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo craftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        // The exact Ldarg0, Ldfld m_craftTimer, 0f, Bge.Un prefix keeps any upstream layout change loud.
        int index = code.FindIndex(x => x.LoadsField(craftTimer));
        if (index < 1 || code.FindLastIndex(x => x.LoadsField(craftTimer)) != index || index + 2 >= code.Count ||
            !code[index - 1].IsLdarg(0) || !code[index + 1].Is(OpCodes.Ldc_R4, 0f) || (code[index + 2].opcode != OpCodes.Bge_Un && code[index + 2].opcode != OpCodes.Bge_Un_S))
        {
            throw new System.InvalidOperationException("Valheim's inventory keys changed; expected one crafting check.");
        }
        // Remove the crafting check so the keys are handled regardless of the craft timer.
        for (int opcode = index - 1; opcode <= index + 2; opcode++)
        {
            // Turning the four instructions into Nops instead of removing them keeps any labels on
            // them valid as jump targets, and the stack stays balanced because the loads and the
            // branch that consumed them go together.
            code[opcode].opcode = OpCodes.Nop;
            code[opcode].operand = null;
        }
        return code;
    }
}
