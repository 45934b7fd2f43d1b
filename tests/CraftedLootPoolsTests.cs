/*
 * Checks that resolving an item set under CraftingHistory mode draws only the items the current
 * buyer has crafted, and falls back to the set's full list when the history is empty. A temporary
 * two-item set and its gate entries are registered and sampled 40 times per case. They are removed
 * afterwards, and the mode and buyer are restored.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftedLootPoolsTests
    {
        [Fact]
        public void ItemSetRollsOnlyWhatTheBuyerHasCrafted()
        {
            _ = StartedPlugin.Plugin;
            (TreasureProgression.BuyerHistory current, GatedItemTypeMode mode) = (TreasureProgression.Current, EpicLoot.EpicLoot.GatedItemTypeMode);
            // The set holds one sword and one axe, both with default drop settings.
            LootRoller.ItemSets["PoolWeapons"] = new LootItemSet { Name = "PoolWeapons", Loot = new[] { new LootDrop { Item = "PoolSword" }, new LootDrop { Item = "PoolAxe" } } };
            // Both items are also entered in the gated-item table alongside the set.
            GatedItemTypeHelper.AllItemsWithDetails["PoolSword"] = new GatedItemDetails();
            GatedItemTypeHelper.AllItemsWithDetails["PoolAxe"] = new GatedItemDetails();
            try
            {
                // Resolves the set 40 times and returns the distinct names sorted, so the result
                // does not depend on roll order; 40 draws make it very likely that every item with
                // real weight shows up.
                string[] Roll() => Enumerable.Range(0, 40).Select(_ => LootRoller.ResolveLootDrop(new LootDrop { Item = "PoolWeapons" }, 0f, false).Item).Distinct().OrderBy(item => item).ToArray();
                (EpicLoot.EpicLoot.GatedItemTypeMode, TreasureProgression.Current) = (GatedItemTypeMode.CraftingHistory, new TreasureProgression.BuyerHistory(7, new[] { "PoolSword" }));
                Assert.Equal(new[] { "PoolSword" }, Roll());
                // With nothing crafted the set keeps its own weights.
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(7, new string[0]);
                Assert.Equal(new[] { "PoolAxe", "PoolSword" }, Roll());
            }
            finally
            {
                (TreasureProgression.Current, EpicLoot.EpicLoot.GatedItemTypeMode) = (current, mode);
                // The set and both table entries are removed so later rolls see the global tables
                // as before.
                LootRoller.ItemSets.Remove("PoolWeapons");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("PoolSword");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("PoolAxe");
            }
        }
    }
}
