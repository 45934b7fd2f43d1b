/*
 * Rewrites EpicLoot's Quickdraw postfix so its reload-time reads use the loading time the postfix
 * receives by reference. Each load of the weapon's primary or secondary attack m_reloadTime
 * becomes a load of a new local. That local is filled at the start of the method from the
 * referenced float, and exactly two replacements are required.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Quickdraw's postfix adds the primary and secondary attack reload times; use the loading time passed by
// reference instead of reading those reload times again.
[HarmonyPatch(typeof(Quickdraw_Player_GetWeaponLoadingTime), nameof(Quickdraw_Player_GetWeaponLoadingTime.Postfix))]
internal static class CrossbowReload
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var code = new List<CodeInstruction>(instructions);
        // Holds the incoming loading time for the whole postfix.
        var weaponLocal = generator.DeclareLocal(typeof(float));
        var shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
        var primary = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attack));
        var secondary = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_secondaryAttack));
        var reloadTime = AccessTools.Field(typeof(Attack), nameof(Attack.m_reloadTime));
        int replaced = 0;
        // Starts at 3 because each match looks back three instructions.
        for (int index = 3; index < code.Count; index++)
        {
            // Matches ldarg.0, ldfld m_shared, ldfld m_attack or m_secondaryAttack, ldfld
            // m_reloadTime.
            if (!code[index].LoadsField(reloadTime) || code[index - 3].opcode != OpCodes.Ldarg_0 || !code[index - 2].LoadsField(shared)
                || (!code[index - 1].LoadsField(primary) && !code[index - 1].LoadsField(secondary)))
                continue;
            // Copying the instruction keeps its labels and blocks, so jumps to the old ldarg.0
            // land on the new load.
            code[index - 3] = new CodeInstruction(code[index - 3]) { opcode = OpCodes.Ldloc, operand = weaponLocal };
            code.RemoveRange(index - 2, 3);
            // After removing three instructions, stepping back keeps the loop on the instruction
            // that followed the match.
            index -= 3;
            replaced++;
        }
        if (replaced != 2)
            throw new InvalidOperationException("EpicLoot's crossbow reload calculation changed.");
        // Dereferences the second parameter before any original code runs, so the local holds the
        // value as passed in.
        code.InsertRange(0, [
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldind_R4),
            new CodeInstruction(OpCodes.Stloc, weaponLocal)
        ]);
        return code;
    }
}
