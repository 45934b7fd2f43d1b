/*
 * Checks that an indestructible item dragged from a chest onto the player's equipment cell (0, 4)
 * is worn, while a second one dropped into the bag at (2, 1) is only carried. The chest and its
 * item come from a helper in another test. A helper there also opens the player's inventory
 * screen; here a container grid is added before showing the chest. Each drag is two calls of the
 * gui's private OnSelectedItem: a select in the container grid, then a select on the target cell
 * of the player grid. What the player inventory holds at that cell afterwards is what is checked.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EquipmentSlotDropsTests
    {
        [Fact]
        public void AnIndestructibleHelmetDraggedFromAChestIntoItsSlotIsWorn()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject holder = new GameObject("SlotPlayer"), chestObject = new GameObject("SlotChest");
            try
            {
                (Container chest, ItemDrop.ItemData helmet) = CopiedIndestructibleItemsTests.ChestWithIndestructibleSword(chestObject);
                (Player player, InventoryGui gui) = EquipmentAndQuickSlotsTests.OpenInventory(holder);
                // Show(chest) is called only after the container grid and the toggle below are set
                // on the gui.
                gui.m_containerGrid = RuneIcons.DrawInventory(chest.GetInventory()).GetComponent<InventoryGrid>();
                gui.m_containerGrid.transform.SetParent(holder.transform);
                gui.m_pvp = holder.AddComponent<UnityEngine.UI.Toggle>();
                gui.Show(chest);
                // The parameter types pick out the one OnSelectedItem overload; GetValue on this
                // Traverse invokes it.
                Traverse drag = Traverse.Create(gui).Method("OnSelectedItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) });
                ItemDrop.ItemData Drop(ItemDrop.ItemData item, Vector2i cell)
                {
                    // Picks up the item from its own cell in the chest grid.
                    drag.GetValue(gui.m_containerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
                    // A null item on the player grid means dropping the held item on that cell.
                    drag.GetValue(gui.m_playerGrid, null, cell, InventoryGrid.Modifier.Select);
                    // The item is read back from the player's inventory, since it is the arriving
                    // copy that must be worn or carried.
                    return player.m_inventory.GetItemAt(cell.x, cell.y);
                }
                // Dropped on the helmet slot, the copy that arrives is put on.
                ItemDrop.ItemData worn = Drop(helmet, new Vector2i(0, 4));
                Assert.NotNull(worn);
                Assert.True(player.IsItemEquiped(worn));
                // Dropped in the bag, a second one is only carried.
                ItemDrop.ItemData spare = helmet.Clone();
                (spare.m_gridPos, spare.m_stack) = (new Vector2i(1, 0), 1);
                // A separate single-stack copy at (1, 0) so the second drag starts from a cell of
                // its own.
                chest.GetInventory().GetAllItems().Add(spare);
                ItemDrop.ItemData carried = Drop(spare, new Vector2i(2, 1));
                Assert.NotNull(carried);
                Assert.False(player.IsItemEquiped(carried));
            }
            finally
            {
                // The chest object is destroyed separately because it was never parented to the
                // holder.
                Object.Destroy(holder);
                Object.Destroy(chestObject);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
