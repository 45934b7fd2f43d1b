/*
 * Tests the enchanting table lists and actions against the local player's inventory. Item makes
 * one-handed weapons, with the magic ones as rare Sif set items. Panel builds an enchanting panel
 * whose available-items list is filled with the given rows and has each row clicked, and Rows
 * reads back the items a panel shows. The first test checks that the enchant, augment, rune etch
 * and set rune lists leave out table storage, and the second that EnchantUI and DisenchantUI act
 * only on a chosen item still in the inventory.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PersonalItemListsTests
    {
        private static ItemDrop.ItemData Item(string name, bool magic)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = 1 };
            (item.m_shared.m_name, item.m_shared.m_itemType) = (name, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            if (magic) item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, SetID = "Sif" });
            return item;
        }

        private static T Panel<T>(params ItemDrop.ItemData[] rows) where T : EnchantingTableUIPanelBase
        {
            T panel = new GameObject(typeof(T).Name).AddComponent<T>();
            panel.AvailableItems = panel.gameObject.AddComponent<MultiSelectItemList>();
            // The list needs a container before SetItems, since its rows are looked up among the
            // container's children afterwards.
            panel.AvailableItems.ListContainer = new GameObject("List").AddComponent<RectTransform>();
            panel.AvailableItems.SetItems(rows.Select(row => new InventoryItemListElement { Item = row }));
            // Clicking each row once selects it, so a later DoMainAction acts on the given rows
            // without further setup.
            foreach (MultiSelectItemListElement row in panel.AvailableItems.ListContainer.GetComponentsInChildren<MultiSelectItemListElement>())
                row.OnClicked();
            return panel;
        }

        /// <summary>
        /// Returns each row's item in the order the container holds them, used to see what a panel
        /// still offers.
        /// </summary>
        private static ItemDrop.ItemData[] Rows(EnchantingTableUIPanelBase panel) => panel.AvailableItems.ListContainer
            .GetComponentsInChildren<MultiSelectItemListElement>().Select(row => row.GetListElement().GetItem()).ToArray();

        [Fact]
        public void EnchantingListsOfferOnlyItemsInTheLocalInventory()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("ListPlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4])); // a loaded character, whose favorites are known
            ItemDrop.ItemData plain = Item("$plain_carried", false), magic = Item("$magic_carried", true);
            ItemDrop.ItemData storedPlain = Item("$plain_stored", false), storedMagic = Item("$magic_stored", true);
            try
            {
                player.m_inventory.AddItem(plain);
                player.m_inventory.AddItem(magic);
                EnchantingUIController.TableStorageItems.AddRange(new[] { storedPlain, storedMagic });
                // Only the carried plain item can be enchanted, and neither table-storage item
                // appears in any of the four lists.
                Assert.Equal(new[] { plain }, EnchantingUIController.GetEnchantableItems().Select(row => row.GetItem()));
                Assert.Equal(new[] { magic }, EnchantingUIController.GetAugmentableItems().Select(row => row.GetItem()));
                Assert.Equal(new[] { magic }, EnchantingUIController.GetRuneEtchItems().Select(row => row.GetItem()));
                // For the plain item, GetApplyableSetRunesForItem offers the carried magic item,
                // not the stored one with the same set.
                Assert.Equal(new[] { magic }, EnchantingUIController.GetApplyableSetRunesForItem(plain).Select(row => row.GetItem()));
            }
            finally
            {
                Player.m_localPlayer = previous;
                EnchantingUIController.TableStorageItems.Remove(storedPlain);
                EnchantingUIController.TableStorageItems.Remove(storedMagic);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void EnchantingAndDisenchantingCheckTheChosenItemAgain()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("RecheckPlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4])); // a loaded character, whose favorites are known
            ItemDrop.ItemData kept = Item("$enchant_kept", false), gone = Item("$enchant_gone", false);
            ItemDrop.ItemData magic = Item("$disenchant_kept", true), spare = Item("$disenchant_kept", true);
            // The enchant chances display, which holds an enchant until its chances are shown, is off.
            BepInEx.Configuration.ConfigEntry<bool> chances = (BepInEx.Configuration.ConfigEntry<bool>)HarmonyLib.AccessTools.Field(typeof(AugmentProbabilityDisplay), "Enabled").GetValue(null);
            bool showChances = chances.Value;
            // The old value is saved above so the finally block can restore it.
            chances.Value = false;
            // The enchant panel starts with gone selected, which is never added to the inventory.
            // The disenchant panel starts with spare, a magic item with the same name as magic but
            // a separate object.
            EnchantUI enchant = Panel<EnchantUI>(gone);
            DisenchantUI disenchant = Panel<DisenchantUI>(spare);
            try
            {
                // Only kept and magic are actually carried.
                player.m_inventory.AddItem(kept);
                player.m_inventory.AddItem(magic);
                // The chosen item has left the inventory: nothing is enchanted, the choice is cleared.
                enchant.DoMainAction();
                Assert.False(gone.IsMagic());
                Assert.Empty(enchant.AvailableItems.GetSelectedItems<InventoryItemListElement>());
                // A carried item is enchanted.
                enchant.AvailableItems.SetItems(new[] { new InventoryItemListElement { Item = kept } });
                // SetItems replaces the rows, so the new row must be clicked to become selected
                // before the action.
                enchant.AvailableItems.ListContainer.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
                enchant.DoMainAction();
                Assert.True(kept.IsMagic());

                // A copy not in the inventory is not disenchanted in place of the carried one.
                disenchant.DoMainAction();
                Assert.Contains(magic, player.m_inventory.GetAllItems());
                // After the refused action, magic is still carried and appears among the
                // disenchant panel's rows.
                Assert.Contains(magic, Rows(disenchant));
                // The row is picked by reference, since spare and magic share a name.
                disenchant.AvailableItems.ListContainer.GetComponentsInChildren<MultiSelectItemListElement>().First(row => row.GetListElement().GetItem() == magic).OnClicked();
                disenchant.DoMainAction();
                Assert.DoesNotContain(magic, player.m_inventory.GetAllItems());
            }
            finally
            {
                chances.Value = showChances;
                Player.m_localPlayer = previous;
                foreach (EnchantingTableUIPanelBase panel in new EnchantingTableUIPanelBase[] { enchant, disenchant })
                {
                    // The list container is a separate GameObject, not a child of the panel, so it
                    // is destroyed on its own.
                    Object.Destroy(panel.AvailableItems.ListContainer.gameObject);
                    Object.Destroy(panel.gameObject);
                }
                Object.Destroy(player.gameObject);
            }
        }
    }
}
