/*
 * Checks that reading a player's adventure save data restores the halved rewards of open bounties
 * to the configured values for their target, here 100 coins and 2 iron for a black forest troll.
 * The save data is read once to add the bounties and again to see the result. The config, ZNet and
 * local player are restored afterwards.
 */
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BountyRewardMigrationTests
    {
        [Fact]
        public void HalvedRewardsOfOpenBountiesAreRestored()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Player local, AdventureDataConfig config) = (ZNet.instance, Player.m_localPlayer, AdventureDataManager.Config);
            GameObject world = new GameObject("RewardWorld");
            Player player = new GameObject("RewardPlayer").AddComponent<Player>();
            try
            {
                world.AddComponent<ZNet>().m_worldUID = 4242;
                (player.m_playerID, Player.m_localPlayer) = (90210L, player);
                AdventureDataManager.Config = new AdventureDataConfig();
                AdventureDataManager.Config.Bounties.Targets.Add(new BountyTargetConfig { TargetID = "Troll", Biome = Heightmap.Biome.BlackForest, RewardCoins = 100, RewardIron = 2 });
                BountyInfo Bounty(BountyState state, int coins, int iron) => new BountyInfo { PlayerID = 90210L, State = state, Biome = Heightmap.Biome.BlackForest, Target = new BountyTargetInfo { MonsterID = "Troll" }, RewardCoins = coins, RewardIron = iron };
                AdventureSaveData saved = player.GetAdventureSaveData();
                // Worked cases: an active 50/1 is exactly half of 100/2 and is restored; a slain
                // 100/2 is already whole; a completed 50/1 stays as it is; an active 40/1 is not
                // half of 100 and also stays.
                saved.Bounties.AddRange(new[] { Bounty(BountyState.Active, 50, 1), Bounty(BountyState.Slain, 100, 2), Bounty(BountyState.Complete, 50, 1), Bounty(BountyState.Active, 40, 1) });
                // The assertions check the list from this second read.
                saved = player.GetAdventureSaveData();
                Assert.Equal(new[] { 100, 100, 50, 40 }, saved.Bounties.ConvertAll(bounty => bounty.RewardCoins));
                Assert.Equal(new[] { 2, 2, 1, 1 }, saved.Bounties.ConvertAll(bounty => bounty.RewardIron));
            }
            finally
            {
                player.GetAdventureSaveData().Bounties.Clear();
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, Player.m_localPlayer, AdventureDataManager.Config) = (net, local, config);
            }
        }
    }
}
