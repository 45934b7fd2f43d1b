/*
 * Checks that right-clicking a helmet in an open chest moves it into the player's first bag cell
 * under the hotbar and equips it. With no free cell, a second helmet stays in its chest cell. The
 * inventory screen and chest grid come from shared helpers. The private right-click handler is
 * called through Harmony's Traverse. ZDOMan and the local player are put back afterwards.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestHotbarTransferTests
    {
        [Fact]
        public void RightClickingArmorInAChestPutsItOn()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject holder = new GameObject("HotbarPlayer"), chestObject = new GameObject("HotbarChest"), helmetPrefab = new GameObject("HotbarHelmet");
            try
            {
                // A new ZDOMan is in place before the chest's ZNetView is added; the previous
                // instance is restored in finally.
                new ZDOMan(64);
                chestObject.AddComponent<ZNetView>();
                Container chest = chestObject.AddComponent<Container>();
                (Player player, InventoryGui gui) = EquipmentAndQuickSlotsTests.OpenInventory(holder);
                gui.m_containerGrid = RuneIcons.DrawInventory(chest.GetInventory()).GetComponent<InventoryGrid>();
                gui.m_containerGrid.transform.SetParent(holder.transform);
                gui.m_pvp = holder.AddComponent<UnityEngine.UI.Toggle>();
                gui.Show(chest);
                ItemDrop.ItemData Helmet(int x)
                {
                    // An equip duration of 0 is what lets the helmet be worn at once. Each helmet
                    // is added straight to the chest's item list at column x of row 0.
                    ItemDrop.ItemData helmet = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, 0), m_dropPrefab = helmetPrefab, m_shared = { m_name = "$item_hotbarhelmet", m_itemType = ItemDrop.ItemData.ItemType.Helmet, m_equipDuration = 0f } };
                    chest.GetInventory().GetAllItems().Add(helmet);
                    return helmet;
                }
                // OnRightClickItem is private, so it is reached by name with its exact parameter
                // types. The item's own grid position is passed as the clicked cell.
                void RightClick(ItemDrop.ItemData item) => Traverse.Create(gui).Method("OnRightClickItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }).GetValue(gui.m_containerGrid, item, item.m_gridPos);
                // The helmet, one that goes on at once, leaves the chest for the first bag cell under
                // the hotbar and is worn.
                RightClick(Helmet(0));
                // Row 0 is the hotbar, so (0, 1) is the first bag cell under it.
                ItemDrop.ItemData worn = player.m_inventory.GetItemAt(0, 1);
                Assert.True(worn != null && player.IsItemEquiped(worn));
                // With the bag full, a second helmet stays in the chest.
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                        if (player.m_inventory.GetItemAt(x, y) == null)
                            EquipmentAndQuickSlotsTests.Carried(player, x, y);
                // The loops above put a carried item in each empty cell of the 8 by 4 inventory,
                // leaving no room for this helmet.
                ItemDrop.ItemData spare = Helmet(1);
                RightClick(spare);
                // The spare is expected to stay at its chest cell (1, 0).
                Assert.Same(spare, chest.GetInventory().GetItemAt(1, 0));
            }
            finally
            {
                foreach (GameObject gone in new[] { holder, chestObject, helmetPrefab })
                    Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
