/*
 * Checks that applying a tempering config keeps a cost entry in TemperMan.costMap only for a
 * rarity with a well-formed cost. Magic (Iron, amount 2) stays, while Rare (amount 0), Epic (a
 * blank item name) and Legendary (a null list) are dropped. The static map is copied first and
 * restored afterwards, so other tests see it unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Crafting;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class InvalidTemperRecipesTests
    {
        [Fact]
        public void ARarityWithABrokenCostIsDroppedAndOthersStay()
        {
            _ = StartedPlugin.Plugin;
            // This copy of the shared map is taken before ApplyConfig changes it, so the finally
            // block can put every entry back.
            Dictionary<ItemRarity, List<TemperRequirement>> kept = new(TemperMan.costMap);
            try
            {
                TemperingConfig config = new TemperingConfig();
                config.CostsByRarity[ItemRarity.Magic] = new List<ItemAmountConfig> { new ItemAmountConfig { Item = "Iron", Amount = 2 } };
                config.CostsByRarity[ItemRarity.Rare] = new List<ItemAmountConfig> { new ItemAmountConfig { Item = "Silver", Amount = 0 } };
                config.CostsByRarity[ItemRarity.Epic] = new List<ItemAmountConfig> { new ItemAmountConfig { Item = " ", Amount = 1 } };
                config.CostsByRarity[ItemRarity.Legendary] = null;
                TemperMan.ApplyConfig(config);
                Assert.Equal(new[] { ItemRarity.Magic }, TemperMan.costMap.Keys.ToArray());
            }
            finally
            {
                TemperMan.costMap.Clear();
                foreach (KeyValuePair<ItemRarity, List<TemperRequirement>> entry in kept) TemperMan.costMap[entry.Key] = entry.Value;
            }
        }
    }
}
