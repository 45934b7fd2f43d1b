/*
 * Checks that under CraftableItems mode an item passes without a gate only when it is in the
 * current buyer's history, while another mode keeps EpicLoot's own result. The test registers one
 * known item and swaps in a buyer history, restoring both afterwards.
 */
using EpicLoot.GatedItemType;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftedEquipmentGateTests
    {
        [Fact]
        public void CraftableItemModeGatesWhatTheBuyerHasNotUnlocked()
        {
            _ = StartedPlugin.Plugin;
            TreasureProgression.BuyerHistory current = TreasureProgression.Current;
            // Only GateTestSword is registered; GateTestAxe stays unknown.
            GatedItemTypeHelper.AllItemsWithDetails["GateTestSword"] = new GatedItemDetails();
            try
            {
                // The history lists only GateTestSword, the one name expected to pass without a
                // gate.
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(7, new[] { "GateTestSword" });
                Assert.False(GatedItemTypeHelper.CheckIfItemNeedsGate(GatedItemTypeMode.CraftableItems, "GateTestSword"));
                Assert.True(GatedItemTypeHelper.CheckIfItemNeedsGate(GatedItemTypeMode.CraftableItems, "GateTestAxe"));
                Assert.True(GatedItemTypeHelper.CheckIfItemNeedsGate(GatedItemTypeMode.CraftableItems, ""));
                // Other modes keep EpicLoot's own check.
                Assert.True(GatedItemTypeHelper.CheckIfItemNeedsGate(GatedItemTypeMode.CraftingMaterials, "GateTestSword"));
            }
            finally
            {
                // Restored in finally so the temporary history and item do not leak into other
                // tests.
                TreasureProgression.Current = current;
                GatedItemTypeHelper.AllItemsWithDetails.Remove("GateTestSword");
            }
        }
    }
}
