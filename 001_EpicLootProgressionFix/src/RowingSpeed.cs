/*
 * Scales rowing force by SailingSpeed, and also by DaySailingSpeed during the day, but only for
 * the boat the local player is in.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class RowingSpeed
    {
        /// <summary>
        /// Both reads of m_backwardForce become calls to RowingForce, which takes the same Ship
        /// reference the field load would consume.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(
                instructions,
                instruction => instruction.LoadsField(AccessTools.Field(typeof(Ship), nameof(Ship.m_backwardForce))),
                AccessTools.Method(typeof(RowingSpeed), nameof(RowingForce)),
                2,
                "Valheim's rowing physics changed; expected two rowing-force reads.");

        private static float RowingForce(Ship ship)
        {
            var force = ship.m_backwardForce;
            var player = Player.m_localPlayer;
            if (!player || !ship.IsPlayerInBoat(player))
            {
                return force;
            }

            var sailingSpeed = player.GetTotalActiveMagicEffectValue(MagicEffectType.SailingSpeed, 0.01f);
            // Each bonus multiplies on its own, so 20% and 10% give 1.2 × 1.1 = 1.32 times the
            // force. Totals of zero or less are ignored.
            if (sailingSpeed > 0f)
            {
                force *= 1f + sailingSpeed;
            }

            if (EnvMan.IsDay())
            {
                var daySpeed = player.GetTotalActiveMagicEffectValue(MagicEffectType.DaySailingSpeed, 0.01f);
                if (daySpeed > 0f)
                {
                    force *= 1f + daySpeed;
                }
            }

            return force;
        }
    }
}
