/*
 * Makes sleep grant Rested only while the player is in a bed: a transpiler on Player.SetSleeping
 * swaps its call to the hash-based SEMan.AddStatusEffect for GrantInBed, which checks the status
 * owner before forwarding the call.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
internal static class SleepRested
{
    private static readonly MethodInfo AddByHash = AccessTools.Method(
        typeof(SEMan), nameof(SEMan.AddStatusEffect), [typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short)]);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(
            instructions,
            instruction => instruction.Calls(AddByHash),
            AccessTools.Method(typeof(SleepRested), nameof(GrantInBed)),
            1,
            "Player.SetSleeping no longer grants Rested once on wake-up");

    /// <summary>
    /// Takes the receiver of the replaced instance call as its first parameter, and returns null
    /// without adding anything when the owner is not a Player in bed.
    /// </summary>
    private static StatusEffect? GrantInBed(SEMan seman, int nameHash, bool resetTime, int itemLevel, float skillLevel,
        short variant) => GameFields.StatusCharacter.Invoke(seman) is Player player && player.InBed()
        ? seman.AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, variant)
        : null;
}
