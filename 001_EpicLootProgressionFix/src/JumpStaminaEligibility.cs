/*
 * A ground jump is allowed only when the player has the stamina the jump will really cost. In
 * Character.Jump, the first HaveStamina call is redirected to CanJump, which takes the same
 * character and base cost. CanJump lowers the cost by the MovementStamina modifier, raises it by
 * the equipment jump modifier, passes it through status effects and scales it by the game's
 * stamina rates. In DoubleJump.MultiJump, the single ForceJump call goes through LaunchAirJump, so
 * SwimmingDoubleJump adjusts the velocity first and records the launch after. The transpiler
 * throws when the expected call counts aren't found.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// A ground jump is allowed only when the player has the stamina the jump
    /// will actually cost after all modifiers. Air jumps are launched through
    /// the swimming double jump handling.
    [HarmonyPatch]
    internal static class JumpStaminaEligibility
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), nameof(Character.Jump));
            yield return AccessTools.Method(typeof(DoubleJump), nameof(DoubleJump.MultiJump));
        }

        private static bool CanJump(Character character, float baseCost)
        {
            if (character is not Player player)
            {
                return character.HaveStamina(baseCost);
            }

            // Example: a base cost of 10 with a MovementStamina modifier of 0.2 and an equipment
            // modifier of 0.1 gives 10 − 2 + 1 = 9 before status effects.
            var cost = baseCost - baseCost * MovementStamina.Modifier(player) +
                       baseCost * player.GetEquipmentJumpStaminaModifier();
            player.GetSEMan().ModifyJumpStaminaUsage(cost, ref cost, true);
            cost *= Game.m_moveStaminaRate * Game.m_staminaRate;
            // A cost of zero or less allows the jump even with no stamina.
            return cost <= 0f || player.HaveStamina(cost);
        }

        private static void LaunchAirJump(Character character, Vector3 velocity, bool effects)
        {
            velocity = SwimmingDoubleJump.PrepareLaunch(character, velocity);
            character.ForceJump(velocity, effects);
            SwimmingDoubleJump.Launched(character);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase original)
        {
            var groundJump = original.DeclaringType == typeof(Character);
            var check = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina));
            var replacement = AccessTools.Method(typeof(JumpStaminaEligibility), nameof(CanJump));
            var launch = AccessTools.Method(typeof(Character), nameof(Character.ForceJump));
            var checks = 0;
            var launches = 0;

            foreach (var instruction in instructions)
            {
                // Only the first HaveStamina call is replaced; the second is only counted. The
                // instance call's stack, the character and the cost, matches the static CanJump
                // parameters.
                if (instruction.Calls(check) && checks++ == 0)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }

                // The instance ForceJump(velocity, effects) maps onto the static
                // LaunchAirJump(character, velocity, effects).
                if (!groundJump && instruction.Calls(launch))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(JumpStaminaEligibility), nameof(LaunchAirJump));
                    ++launches;
                }

                yield return instruction;
            }

            // Jump must contain exactly two HaveStamina calls and MultiJump none, plus exactly one
            // ForceJump.
            if (checks != (groundJump ? 2 : 0) || (!groundJump && launches != 1))
            {
                throw new System.InvalidOperationException(
                    "Jump methods changed; expected two ground checks and one air-jump launch.");
            }
        }
    }
}
