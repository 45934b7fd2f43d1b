using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class InventoryPlacementTests
    {
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type) =>
            new ItemDrop.ItemData { m_stack = 1, m_shared = { m_name = name, m_itemType = type, m_maxStackSize = 10 } };

        [Fact]
        public void NewItemsGoToTheFirstFreeSlotFromTheTop()
        {
            _ = StartedPlugin.Plugin;
            Inventory inventory = new Inventory("Inventory", null, 4, 3);
            // A material would go to the bottom row; it goes to the top left.
            ItemDrop.ItemData wood = Item("$item_wood", ItemDrop.ItemData.ItemType.Material);
            Assert.True(inventory.AddItem(wood));
            Assert.Equal(new Vector2i(0, 0), wood.m_gridPos);
            // So does a food, next to it; a second wood only fills the first stack.
            ItemDrop.ItemData berries = Item("$item_raspberries", ItemDrop.ItemData.ItemType.Consumable);
            Assert.True(inventory.AddItem(berries));
            Assert.Equal(new Vector2i(1, 0), berries.m_gridPos);
            Assert.True(inventory.AddItem(Item("$item_wood", ItemDrop.ItemData.ItemType.Material)));
            Assert.Equal((2, 2), (inventory.NrOfItems(), wood.m_stack));
        }
    }
}
