/*
 * Keeps fractional luck that EpicLoot's integer copy drops. After EpicLoot updates riches and
 * luck, the local player's exact luck total is stored in its ZDO under a separate key. After
 * GetLuckFactor, each player in range adds the difference between that exact value and the integer
 * copy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Keep native effect totals and division authoritative, but preserve their fractional
    // observations before the save's old integer copy is written.
    internal static class LuckPrecision
    {
        /// <summary>
        /// Separate ZDO key so the existing integer "el-luk" value is left as EpicLoot writes it.
        /// </summary>
        private static readonly int ExactKey = "epicloot_progression_luck".GetStableHashCode();

        // --- Save publication and loot-side consumption ---
        [HarmonyPatch(typeof(EpicLoot.Multiplayer_Player_Patch.WatchMultiplayerMagicEffects_Player_Patch),
            nameof(EpicLoot.Multiplayer_Player_Patch.WatchMultiplayerMagicEffects_Player_Patch.UpdateRichesAndLuck))]
        private static class Publication
        {
            /// <summary>
            /// Only the local player's own ZDO is written.
            /// </summary>
            private static void Postfix(Player player)
            {
                ZNetView view = player == Player.m_localPlayer
                    ? GameFields.CharacterView(player) : null;
                if (view == null || !view.IsValid()) return;
                float total = EpicLoot.PlayerExtensions.GetTotalActiveMagicEffectValue(
                    player, EpicLoot.MagicEffectType.Luck, 1f, null);
                ZDO zdo = view.GetZDO();
                // The -1 default means an absent key differs from any total other than -1, and the
                // value is written only when it changes.
                if (zdo.GetFloat(ExactKey, -1f) != total) zdo.Set(ExactKey, total);
            }
        }

        [HarmonyPatch(typeof(EpicLoot.LootRoller), nameof(EpicLoot.LootRoller.GetLuckFactor))]
        private static class Factor
        {
            private static void Postfix(Vector3 fromPoint, ref float __result)
            {
                List<Player> players = new List<Player>();
                // Uses the same configured radius as the patched GetLuckFactor.
                Player.GetPlayersInRange(fromPoint, Plugin.LootBonusRadius.Value, players);
                foreach (Player player in players)
                {
                    ZNetView view = GameFields.CharacterView(player);
                    if (view == null || !view.IsValid()) continue;
                    ZDO zdo = view.GetZDO();
                    // With no exact value stored, the default equals the legacy integer and the
                    // difference is 0. Example: exact 12.5 with legacy 12 adds 0.005.
                    int legacy = zdo.GetInt("el-luk", 0);
                    __result += (zdo.GetFloat(ExactKey, legacy) - legacy) * 0.01f;
                }
            }
        }
    }
}
