/*
 * Cuts the wait in Player.CanSwitchPVP from ten seconds to one by rewriting its single constant
 * ten during patching.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Player), nameof(Player.CanSwitchPVP))]
    internal static class PvpToggleCooldown
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var result = instructions.ToList();
            var ten = result.Where(instruction => instruction.LoadsConstant(10.0))
                .ToList();
            // Patching throws unless exactly one such constant exists, so no other value is
            // changed.
            if (ten.Count != 1)
                throw new System.InvalidOperationException(
                    "Player.CanSwitchPVP no longer has one ten-second combat cooldown");
            ten[0].operand = 1f;
            return result;
        }
    }
}
