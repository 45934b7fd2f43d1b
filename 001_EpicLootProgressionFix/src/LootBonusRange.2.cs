/*
 * Replaces the fixed 100 m player search radius in two EpicLoot methods, LootRoller.GetLuckFactor
 * and LuckyLoot.BestNearbyValue, with the configured loot bonus radius. The same transpiler runs
 * on both and requires exactly one match in each.
 */
using System.Collections.Generic;
using EpicLoot;
using HarmonyLib;
using EpicLoot.MagicItemEffects.Shards;

namespace EpicLootProgressionFix
{
    // --- Substitute the configured radius for both EpicLoot consumers. ---
    [HarmonyPatch]
    internal static class LootBonusRange
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(LootRoller), nameof(LootRoller.GetLuckFactor));
            yield return AccessTools.Method(typeof(LuckyLoot), nameof(LuckyLoot.BestNearbyValue));
        }

        /// <summary>
        /// Called from the patched IL in place of the constant, so the configured value is read
        /// each time.
        /// </summary>
        internal static float Value() { return Plugin.LootBonusRadius.Value; }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // Matches ldc.r4 100 with a GetPlayersInRange call two instructions later; the range
            // ends two short so index + 2 always exists.
            int[] matches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, code.Count - 2), index =>
                code[index].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 &&
                object.Equals(code[index].operand, 100f) &&
                code[index + 2].Calls(AccessTools.Method(typeof(Player), nameof(Player.GetPlayersInRange)))));
            if (matches.Length != 1)
                throw new System.InvalidOperationException(
                    "EpicLoot's loot player lookup changed; expected one 100 m radius.");
            CodeInstruction radius = code[matches[0]];
            // A static call returning a float leaves the same stack as the constant it replaces.
            radius.opcode = System.Reflection.Emit.OpCodes.Call;
            radius.operand = AccessTools.Method(typeof(LootBonusRange), nameof(LootBonusRange.Value));
            return code;
        }
    }
}
