/*
 * Checks that reading a player's adventure save data completes bounties that are still in progress
 * but already slain, and only for bounties the local player owns. The test installs its own ZNet
 * with a world UID and its own local player. In finally it clears the bounties, destroys both
 * objects and restores the previous ZNet instance and local player, so later tests see the scene
 * as it was.
 */
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ExistingBountyCompletionTests
    {
        [Fact]
        public void SlainBountiesStillInProgressCompleteWhenTheSaveIsRead()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Player local) = (ZNet.instance, Player.m_localPlayer);
            GameObject world = new GameObject("CompletionWorld");
            Player player = new GameObject("CompletionPlayer").AddComponent<Player>();
            try
            {
                world.AddComponent<ZNet>().m_worldUID = 4243;
                (player.m_playerID, Player.m_localPlayer) = (90211L, player);
                BountyInfo Bounty(bool slain, long owner = 90211L) => new BountyInfo { PlayerID = owner, State = BountyState.InProgress, Slain = slain };
                // Three bounties: the player's slain one, its unslain one and a slain one owned by
                // player 5; only the first may complete.
                player.GetAdventureSaveData().Bounties.AddRange(new[] { Bounty(true), Bounty(false), Bounty(true, 5L) });
                // The states are read through GetAdventureSaveData again, which is the read that
                // should complete the bounty.
                Assert.Equal(new[] { BountyState.Complete, BountyState.InProgress, BountyState.InProgress },
                    player.GetAdventureSaveData().Bounties.ConvertAll(bounty => bounty.State));
            }
            finally
            {
                player.GetAdventureSaveData().Bounties.Clear();
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, Player.m_localPlayer) = (net, local);
            }
        }
    }
}
