/*
 * Stops Player.SetSleeping from granting its status effect unless the player is in bed. The
 * transpiler swaps the one AddStatusEffect-by-hash call for GrantInBed. GrantInBed gets the SEMan
 * as its first argument because the instance call becomes static. It returns null instead of
 * adding the effect when its character is not a player in bed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
internal static class SleepRested
{
    private static readonly MethodInfo AddByHash = AccessTools.Method(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        [typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short)]);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, instruction => instruction.Calls(AddByHash),
            AccessTools.Method(typeof(SleepRested), nameof(GrantInBed)), 1,
            $"{nameof(Player)}.{nameof(Player.SetSleeping)} no longer grants Rested once on wake-up");

    private static StatusEffect GrantInBed(SEMan seman, int nameHash, bool resetTime, int itemLevel, float skillLevel, short variant)
    {
        if (GameFields.StatusCharacter(seman) is not Player player || !player.InBed()) return null;
        return seman.AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, variant);
    }
}
