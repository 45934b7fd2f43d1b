/*
 * Marks the local player's in-progress bounties whose target is already slain as complete whenever
 * adventure data is fetched, removing each one's minimap pin. Changes are made in place on the
 * returned data; only when at least one bounty changed is the data saved and AndvaranautTracking
 * refreshed.
 */
using BepInEx;
using BepInEx.Logging;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using System;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(PlayerExtensions_Adventure), nameof(PlayerExtensions_Adventure.GetAdventureSaveData))]
    static class ExistingBountyCompletion
    {
        // EpicLoot has no public entrypoint for a pin made stale outside its own feature loop.
        static readonly Action<BountyInfo> RemovePin = AccessTools.MethodDelegate<Action<BountyInfo>>(
            AccessTools.Method(typeof(BountiesAdventureFeature), "RemoveMinimapPin"));

        static void Postfix(Player player, AdventureSaveData __result)
        {
            // Skips other players and runs only when a network instance reports a nonzero world
            // ID.
            if (player != Player.m_localPlayer || ZNet.instance == null || ZNet.instance.GetWorldUID() == 0) return;

            long localPlayer = player.GetPlayerID();
            bool changed = false;
            foreach (var bounty in __result.Bounties)
            {
                // Bounties owned by another player ID, not in progress, or not yet slain stay as
                // they are.
                if (bounty.PlayerID != localPlayer || bounty.State != BountyState.InProgress || !bounty.Slain) continue;
                bounty.State = BountyState.Complete;
                RemovePin(bounty);
                changed = true;
            }
            if (!changed) return;

            // The verified player ID prevents overwriting another character's saved quests.
            PlayerExtensions_Adventure.SaveAdventureSaveData(player);
            AndvaranautTracking.RefreshTarget();
        }
    }
}
