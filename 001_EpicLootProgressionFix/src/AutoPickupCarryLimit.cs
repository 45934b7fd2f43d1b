/*
 * Caches the player's maximum carry weight during AutoPickup. The prefix clears the cache, the
 * rewritten GetMaxCarryWeight calls go through Limit, and a postfix on Humanoid.Pickup clears the
 * cache again after every item taken, so each new check reads a fresh value.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class AutoPickupCarryLimit
    {
        internal static bool Enabled = true;

        private static Player measured;
        private static float limit;

        private static void Prefix()
        {
            measured = null;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(Player), "GetMaxCarryWeight")),
                AccessTools.Method(typeof(AutoPickupCarryLimit), nameof(Limit)),
                1,
                "Player.AutoPickup changed; its carry limit is no longer asked once per item.");
        }

        /// <summary>
        /// When disabled, every call goes straight to GetMaxCarryWeight. Otherwise the cache is
        /// keyed by player reference, so a different player, or a cleared cache, triggers a fresh
        /// read.
        /// </summary>
        private static float Limit(Player player)
        {
            if (!Enabled)
            {
                return player.GetMaxCarryWeight();
            }
            if (!ReferenceEquals(player, measured))
            {
                limit = player.GetMaxCarryWeight();
                measured = player;
            }
            return limit;
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class PickedUp
        {
            private static void Postfix()
            {
                measured = null;
            }
        }
    }
}
