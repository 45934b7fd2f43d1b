/*
 * Checks that EpicLoot rolls extra times for creatures above level six in proportion to
 * Plugin.EpicLootStarRewardIncrease. A one-entry loot table for the test wolf always drops one
 * sword, so the number of swords equals the number of rolls. The test restores the loot tables,
 * the config value and the saved singletons.
 */
using System.Collections.Generic;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootStarRewardsTests
    {
        [Fact]
        public void CreaturesAboveFiveStarsRollMoreOften()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ObjectDB db, float increase) = (ZNetScene.instance, ObjectDB.instance, Plugin.EpicLootStarRewardIncrease.Value);
            GameObject prefabs = new GameObject("StarRewardPrefabs"), world = new GameObject("StarRewardWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            try
            {
                CreatureLootBalanceTests.AddWolfAndSword(prefabs, world, "StarReward");
                // Drop count pair {1, 1} with all rarity weight in the first slot means each roll
                // yields exactly one sword.
                LootRoller.LootTables["StarRewardWolf"] = new() { LootTable.Simple("StarRewardWolf", new[] { new[] { 1f, 1f } },
                    new[] { new LootDrop { Item = "StarRewardSword", Rarity = new[] { 1f, 0f, 0f, 0f, 0f, 0f } } }) };
                // Fires the death handler for the given level and returns the number of sword
                // clones it left, destroying them so calls don't add up.
                int Die(int level)
                {
                    EpicLootDropsHelper.OnCharacterDeath("StarRewardWolf", level, Vector3.zero, false);
                    List<ItemDrop> drops = new(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                    drops.RemoveAll(drop => drop.name != "StarRewardSword(Clone)");
                    drops.ForEach(drop => Object.Destroy(drop.gameObject));
                    return drops.Count;
                }
                // Each level above six adds a whole roll at an increase of 1.
                Plugin.EpicLootStarRewardIncrease.Value = 1f;
                Assert.Equal(1, Die(6));
                // Level 10 is four levels above six: 1 base roll + 4 × 1 = 5.
                Assert.Equal(5, Die(10));
                // With no increase a ten-level creature rolls once.
                Plugin.EpicLootStarRewardIncrease.Value = 0f;
                // An increase of 0 adds nothing, so level 10 rolls only its base once.
                Assert.Equal(1, Die(10));
            }
            finally
            {
                LootRoller.LootTables.Remove("StarRewardWolf");
                Plugin.EpicLootStarRewardIncrease.Value = increase;
                foreach (GameObject gameObject in new[] { world, prefabs }) Object.Destroy(gameObject);
                (ZNetScene.instance, ObjectDB.instance) = (scene, db);
            }
        }
    }
}
