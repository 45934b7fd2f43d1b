/*
 * Keeps eitr regenerating through two EpicLoot effects. A transpiler removes Frostwalker's single
 * PauseEitrRegen call. A prefix and postfix pair saves the player's regeneration timer before
 * EitrBarrier.Absorb and writes it back afterwards, so any change Absorb makes to that timer is
 * undone.
 */
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace EpicLootProgressionFix;

internal static class SetEitrRegeneration
{
    private static readonly AccessTools.FieldRef<Player, float> RegenerationTimer =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    internal static void Initialize(IntegrationPatches harmony)
    {
        Type patches = typeof(SetEitrRegeneration);
        harmony.Patch(AccessTools.Method(typeof(Frostwalker), nameof(Frostwalker.Tick)),
            transpiler: new HarmonyMethod(patches, nameof(NoPauseInWater)));
        harmony.Patch(AccessTools.Method(typeof(EitrBarrier), nameof(EitrBarrier.Absorb)),
            prefix: new HarmonyMethod(patches, nameof(KeepTimer)), postfix: new HarmonyMethod(patches, nameof(RestoreTimer)));
    }

    // Remove only the water branch's eitr pause.
    private static IEnumerable<CodeInstruction> NoPauseInWater(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo pause = AccessTools.Method(typeof(Frostwalker), nameof(Frostwalker.PauseEitrRegen));
        int changes = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(pause))
            {
                changes++;
                // A single Pop replaces the call, which keeps the stack balanced only while
                // PauseEitrRegen takes one value and returns none. Labels and exception blocks
                // move over, so jumps that targeted the call still land here.
                yield return new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            }
            else
            {
                yield return instruction;
            }
        }

        // The count is checked after the last instruction is yielded, so a changed method makes
        // the patch fail instead of quietly keeping the pause.
        if (changes != 1)
        {
            throw new InvalidOperationException("Frostwalker's water check changed; expected one eitr regeneration pause.");
        }
    }

    private static void KeepTimer(Player player, out float __state) =>
        __state = player ? RegenerationTimer(player) : 0;

    private static void RestoreTimer(Player player, float __state)
    {
        if (player)
        {
            RegenerationTimer(player) = __state;
        }
    }
}
