/*
 * Checks that after a tempering config is applied, a rarity can be tempered only if every material
 * it lists exists as a scene prefab. Magic needs only TemperIron, which is registered. Rare also
 * needs TemperMithril, which is not registered. Epic is given no cost at all. The static cost map
 * is copied first and rebuilt from that copy in finally.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Crafting;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MissingTemperMaterialsTests
    {
        [Fact]
        public void ARarityNeedingAMaterialTheGameLacksCannotBeTempered()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene current = ZNetScene.instance;
            Dictionary<ItemRarity, List<TemperRequirement>> kept = new(TemperMan.costMap);
            (ZNetScene scene, GameObject world) = WakingScene.Build("piece_bathtub", "crystal_wall_1x1");
            try
            {
                scene.m_prefabs.Add(WakingScene.Prefab<ItemDrop>(world, "TemperIron").gameObject);
                // Awake runs again after TemperIron is added, so the scene knows it as a prefab.
                scene.Awake();
                TemperingConfig config = new TemperingConfig();
                config.CostsByRarity[ItemRarity.Magic] = new List<ItemAmountConfig> { new ItemAmountConfig { Item = "TemperIron", Amount = 2 } };
                config.CostsByRarity[ItemRarity.Rare] = new List<ItemAmountConfig> { new ItemAmountConfig { Item = "TemperIron", Amount = 1 }, new ItemAmountConfig { Item = "TemperMithril", Amount = 1 } };
                TemperMan.ApplyConfig(config);
                Assert.True(TemperMan.IsTemperableRarity(ItemRarity.Magic));
                // Rare fails because of its second material alone, even though its TemperIron
                // entry resolves.
                Assert.False(TemperMan.IsTemperableRarity(ItemRarity.Rare));
                Assert.False(TemperMan.IsTemperableRarity(ItemRarity.Epic));
            }
            finally
            {
                ZNetScene.instance = current;
                Object.Destroy(world);
                TemperMan.costMap.Clear();
                // Clearing and then refilling puts back exactly the earlier entries and drops
                // anything ApplyConfig added.
                foreach (KeyValuePair<ItemRarity, List<TemperRequirement>> entry in kept) TemperMan.costMap[entry.Key] = entry.Value;
            }
        }
    }
}
