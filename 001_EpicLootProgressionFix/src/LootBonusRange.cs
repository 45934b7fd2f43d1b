/*
 * Replaces the fixed 100 m player lookup radius in three EpicLoot luck methods with the configured
 * loot bonus radius. The same transpiler runs on each target and rewrites the one constant load
 * that feeds Player.GetPlayersInRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.Magic.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Three native sites hardcode 100 m while the UI denotes players by the
// user-configured radius.
[HarmonyPatch]
internal static class LootBonusRange
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(LootRoller),
            nameof(LootRoller.GetLuckFactor));
        yield return AccessTools.Method(typeof(LuckyLoot),
            nameof(LuckyLoot.BestNearbyValue));
        yield return AccessTools.Method(
            typeof(Prosperity), "GetFactor");
    }

    /// <summary>
    /// Read on every call, so a changed setting takes effect without patching again.
    /// </summary>
    internal static float Value() => Plugin.LootBonusRadius.Value;

    static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        // Matches ldc.r4 100 when the call sits two instructions later. Any count other than one
        // throws, so Harmony fails the patch rather than changing the wrong constant.
        var matches = Enumerable.Range(0, code.Count - 2)
            .Where(index =>
                code[index].opcode == OpCodes.Ldc_R4 &&
                object.Equals(code[index].operand, 100f) &&
                code[index + 2].Calls(AccessTools.Method(typeof(Player),
                    nameof(Player.GetPlayersInRange))))
            .ToArray();
        if (matches.Length != 1)
            throw new InvalidOperationException(
                "EpicLoot's loot player lookup changed; expected one 100 m radius.");
        // The instruction is changed in place, so it keeps its labels and blocks. The call to
        // Value pushes a float just as the constant did, so the stack stays balanced.
        var range = code[matches[0]];
        range.opcode = OpCodes.Call;
        range.operand = AccessTools.Method(typeof(LootBonusRange),
            nameof(Value));
        return code;
    }
}
