/*
 * Keeps enemy health bars showing for 30 seconds after Record is called for a character, and
 * always for the local player's own summons, by widening EnemyHud.TestShow. Expiry times live in
 * one dictionary that is pruned lazily on read, and entries are removed when a character is
 * destroyed, the network shuts down or the local player dies.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using EpicLoot.Crafting;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace EpicLootProgressionFix
{
    internal static class RecentHitHealthBars
    {
        private static readonly Dictionary<Character, float> Expiry =
            new Dictionary<Character, float>();

        internal static void Record(Character target)
        {
            // A new hit restarts the 30-second window.
            Expiry[target] = Time.time + 30f;
        }

        /// <summary>
        /// An expired or dead target, or a missing or dead local player, removes the entry, so no
        /// separate sweep is needed; a live entry still gives no bar to HUD-hidden characters,
        /// bats, waiting fresh spawns or targets outside the simulated range.
        /// </summary>
        internal static bool Revealed(Character target)
        {
            if (Expiry.Count == 0 || !target ||
                !Expiry.TryGetValue(target, out float expires)) return false;
            Player player = Player.m_localPlayer;
            if (Time.time >= expires || target.IsDead() || !player || player.IsDead())
            {
                Expiry.Remove(target);
                return false;
            }
            return !target.m_hideHud && !SummonedBats.IsBat(target) &&
                !FreshCreatureSpawns.Waiting(target) &&
                SummonedBats.WithinSimulation(player, target);
        }

        internal static bool OwnSummon(Character target, bool notBat = false)
        {
            return target && !target.m_hideHud && !FreshCreatureSpawns.Waiting(target) &&
                SummonOwnership.OwnSummon(target, notBat);
        }

        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
        private static class Eligibility
        {
            /// <summary>
            /// Bats never get a bar, even when the game would show one; otherwise a hidden bar is
            /// shown for a recent hit or for an own summon that is not a bat.
            /// </summary>
            private static void Postfix(Character c, ref bool __result)
            {
                if (SummonedBats.IsBat(c))
                {
                    __result = false;
                    return;
                }
                if (!__result && (Revealed(c) || OwnSummon(c, true))) __result = true;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
        private static class Destroyed
        {
            /// <summary>
            /// Keeps destroyed characters from staying behind as dictionary keys.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                Expiry.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Leaving
        {
            private static void Prefix()
            {
                Expiry.Clear();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Died
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Expiry.Clear();
            }
        }
    }
}
