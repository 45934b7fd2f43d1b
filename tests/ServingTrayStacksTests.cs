/*
 * Checks equipping a stacked utility item. With three trays in one cell of a two-cell inventory,
 * equipping moves one tray into the free cell and equips it, leaving two in the stack. When no
 * cell is free the stack is refused, and a single tray equips as it is.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ServingTrayStacksTests
    {
        [Fact]
        public void EquippingAStackOfTraysEquipsOneTray()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("TrayPlayer").AddComponent<Player>();
            try
            {
                player.m_inventory = new Inventory("Inventory", null, 2, 1);
                ItemDrop.ItemData Trays(int stack, int x)
                {
                    ItemDrop.ItemData tray = new ItemDrop.ItemData { m_stack = stack, m_gridPos = new Vector2i(x, 0) };
                    (tray.m_shared.m_name, tray.m_shared.m_maxStackSize, tray.m_shared.m_itemType) = ("$item_feaster", 5, ItemDrop.ItemData.ItemType.Utility);
                    // Adds each item to the item list directly rather than through AddItem, so it
                    // keeps the given stack and grid position.
                    player.m_inventory.GetAllItems().Add(tray);
                    return tray;
                }
                ItemDrop.ItemData stack = Trays(3, 0);
                // One tray of three goes to the free cell and is equipped; two stay stacked.
                Assert.True(player.EquipItem(stack));
                // The split-off tray is looked up by position, because it is a new item object.
                ItemDrop.ItemData worn = player.m_inventory.GetItemAt(1, 0);
                Assert.Equal((2, 1), (stack.m_stack, worn.m_stack));
                Assert.True(player.IsItemEquiped(worn));
                Assert.False(player.IsItemEquiped(stack));
                // With no free cell, the stack isn't equipped.
                player.UnequipItem(worn);
                worn.m_stack = 2;
                Assert.False(player.EquipItem(stack));
                Assert.False(player.IsItemEquiped(stack));
                // A single tray equips as it is.
                Assert.True(player.EquipItem(Trays(1, 5)));
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
