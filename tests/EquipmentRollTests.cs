using System.Collections.Generic;
using EpicLoot.GatedItemType;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EquipmentRollTests
    {
        [Fact]
        public void CraftingHistoryRollGivesTheItemOrAnUnlockedOneOfItsTierAndRecordsAWithheldEntry()
        {
            _ = StartedPlugin.Plugin;
            TreasureProgression.BuyerHistory history = TreasureProgression.Current;
            GatedItemTypeHelper.ItemsByTypeAndBoss["RollAxes"] = new Dictionary<string, List<string>> { ["RollBoss"] = new() { "RollAxeIron", "RollAxeBronze" } };
            GatedItemTypeHelper.AllItemsWithDetails["RollAxeIron"] = new GatedItemDetails { Type = "RollAxes", RequiredBosses = { "RollBoss" } };
            GatedItemTypeHelper.AllItemsWithDetails["RollAxeBronze"] = new GatedItemDetails { Type = "RollAxes", RequiredBosses = { "RollBoss" } };
            try
            {
                string Roll(string itemOrType) => GatedItemTypeHelper.GetGatedItemNameFromItemOrType(itemOrType, GatedItemTypeMode.CraftingHistory);
                // A treasure buyer who crafted the bronze axe only.
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(1, new[] { "RollAxeBronze" });
                Assert.Equal("RollAxeBronze", Roll("RollAxeBronze"));
                Assert.Null(EquipmentRoll.Withheld);
                // The iron axe is not unlocked: an unlocked axe of its tier is given in its place.
                Assert.Equal("RollAxeBronze", Roll("RollAxeIron"));
                // Nothing of that type unlocked: nothing drops and the entry is recorded.
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(1, new string[0]);
                Assert.Null(Roll("RollAxeIron"));
                Assert.Equal("RollAxeIron", EquipmentRoll.Withheld);
                // An empty entry gives nothing either.
                Assert.Null(Roll(""));
                Assert.Equal("", EquipmentRoll.Withheld);
            }
            finally
            {
                GatedItemTypeHelper.ItemsByTypeAndBoss.Remove("RollAxes");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("RollAxeIron");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("RollAxeBronze");
                TreasureProgression.Current = history;
                EquipmentRoll.Withheld = null;
            }
        }
    }
}
