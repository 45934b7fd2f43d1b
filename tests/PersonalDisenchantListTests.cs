/*
 * Checks EnchantingUIController.GetDisenchantItems against the local player's inventory. Two rare
 * magic items are made: one is carried alongside a plain item, and the other is added to
 * TableStorageItems. The list must hold only the carried magic item and become empty once that
 * item is removed.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PersonalDisenchantListTests
    {
        [Fact]
        public void DisenchantListOffersOnlyMagicItemsInTheLocalInventory()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("DisenchantPlayer");
            ItemDrop.ItemData Magic(string name)
            {
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                item.m_shared.m_name = name;
                item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare });
                return item;
            }
            ItemDrop.ItemData carried = Magic("$disenchant_carried"), stored = Magic("$disenchant_stored");
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.Load(new ZPackage(new byte[4])); // a loaded character, whose favorites are known
                player.m_inventory.AddItem(carried);
                // The plain item shows that non-magic items are left out.
                player.m_inventory.AddItem(new ItemDrop.ItemData());
                // TableStorageItems is a static list shared beyond this test, so the finally block
                // takes the stored item back out.
                EnchantingUIController.TableStorageItems.Add(stored);
                // The table's stored magic item is not offered; the carried one is.
                Assert.Equal(new[] { carried }, EnchantingUIController.GetDisenchantItems().Select(entry => entry.GetItem()));
                player.m_inventory.RemoveItem(carried);
                Assert.Empty(EnchantingUIController.GetDisenchantItems());
            }
            finally
            {
                EnchantingUIController.TableStorageItems.Remove(stored);
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
