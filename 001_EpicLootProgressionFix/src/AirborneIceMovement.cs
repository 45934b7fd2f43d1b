/*
 * Keeps characters from slipping on slippery ground while they are in the air by changing how
 * Character.UpdateWalking sets m_slipping. The value about to be stored passes through OnSurface,
 * which keeps it only while the character is on the ground.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class AirborneIceMovement
    {
        private static bool OnSurface(bool slippery, Character character) => slippery && character.IsOnGround();

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            FieldInfo slipping = AccessTools.Field(typeof(Character), "m_slipping");
            (CodeInstruction instruction, int index)[] stores = list
                .Select((instruction, index) => (instruction, index))
                .Where(entry => entry.instruction.StoresField(slipping))
                .ToArray();
            if (stores.Length != 1)
                throw new InvalidOperationException("Character's walking slipping-state assignment changed.");
            int insertAt = stores[0].index;
            // The stack already holds the character and the computed flag. Pushing the character
            // and calling OnSurface replaces the flag with its grounded result before the store.
            // Labels move to the first inserted instruction, so branches to the store still run
            // it.
            CodeInstruction instance = new CodeInstruction(OpCodes.Ldarg_0);
            instance.labels.AddRange(list[insertAt].labels);
            list[insertAt].labels.Clear();
            list.InsertRange(insertAt, new[] { instance, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AirborneIceMovement), nameof(OnSurface))) });
            return list;
        }
    }
}
