/*
 * Checks that the sacrifice list and the sacrifice action use only items still in the local
 * player's inventory. It builds a player, a SacrificeUI panel with its own list container, and
 * three items registered as sacrificable, one of them placed in table storage. Both inventory rows
 * are selected, then one item is removed, and the whole sacrifice is expected to cancel, clear the
 * selection and rebuild the list. A second sacrifice of the remaining row then consumes that item.
 * The finally block restores the local player, table storage and the product table, and destroys
 * the created objects.
 */
using System.Linq;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SacrificeProtectionTests
    {
        /// <summary>
        /// Registers a one-dust sacrifice product under the item's name, giving each item an entry
        /// in the shared product table; finally removes these entries by name.
        /// </summary>
        private static ItemDrop.ItemData Sacrificable(string name)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = 1 };
            item.m_shared.m_name = name;
            EnchantCostsHelper.SacrificeProducts[name] = new() { new ItemAmountConfig { Item = "DustMagic", Amount = 1 } };
            return item;
        }

        /// <summary>
        /// Collects the items shown in the panel by walking the row components under the list
        /// container.
        /// </summary>
        private static ItemDrop.ItemData[] Rows(SacrificeUI panel) => panel.AvailableItems.ListContainer
            .GetComponentsInChildren<MultiSelectItemListElement>().Select(row => row.GetListElement().GetItem()).ToArray();

        [Fact]
        public void SacrificeListAndSacrificeTakeOnlyItemsInTheLocalInventory()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            Player player = new GameObject("SacrificePlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            SacrificeUI panel = new GameObject("SacrificeUI").AddComponent<SacrificeUI>();
            panel.AvailableItems = panel.gameObject.AddComponent<MultiSelectItemList>();
            panel.AvailableItems.ListContainer = new GameObject("List").AddComponent<RectTransform>();
            ItemDrop.ItemData kept = Sacrificable("$sacrifice_kept"), dropped = Sacrificable("$sacrifice_dropped"), stored = Sacrificable("$sacrifice_stored");
            try
            {
                Player.m_localPlayer = player;
                player.Load(new ZPackage(new byte[4])); // a loaded character, whose favorites are known
                player.m_inventory.AddItem(kept);
                player.m_inventory.AddItem(dropped);
                EnchantingUIController.TableStorageItems.Add(stored);
                // The stored item is registered as sacrificable but is still absent from the list,
                // because it is not in the inventory.
                Assert.Equal(new[] { kept, dropped }, EnchantingUIController.GetSacrificeItems().Select(entry => entry.GetItem()));

                // Both rows chosen, then one leaves the inventory: the whole sacrifice is cancelled.
                panel.AvailableItems.SetItems(EnchantingUIController.GetSacrificeItems());
                foreach (MultiSelectItemListElement row in panel.AvailableItems.ListContainer.GetComponentsInChildren<MultiSelectItemListElement>())
                    row.OnClicked();
                player.m_inventory.RemoveItem(dropped);
                // The dropped item is still selected here but is no longer in the inventory.
                panel.DoMainAction();
                Assert.Contains(kept, player.m_inventory.GetAllItems());
                Assert.Empty(panel.AvailableItems.GetSelectedItems<InventoryItemListElement>());
                Assert.Equal(new[] { kept }, Rows(panel));

                // After the cancel only one row remains, so the first row found is the kept item.
                panel.AvailableItems.ListContainer.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
                panel.DoMainAction();
                Assert.DoesNotContain(kept, player.m_inventory.GetAllItems());
                Assert.Empty(Rows(panel));
            }
            finally
            {
                Player.m_localPlayer = previous;
                EnchantingUIController.TableStorageItems.Remove(stored);
                foreach (ItemDrop.ItemData item in new[] { kept, dropped, stored })
                    EnchantCostsHelper.SacrificeProducts.Remove(item.m_shared.m_name);
                // The list container is its own GameObject rather than a child of the panel, so it
                // is destroyed separately.
                Object.Destroy(panel.AvailableItems.ListContainer.gameObject);
                Object.Destroy(panel.gameObject);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
