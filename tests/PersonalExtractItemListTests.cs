/*
 * Checks the rune extraction lists against the local inventory. An epic item without a set and one
 * with SetID Hel are carried, and a third set item sits in TableStorageItems. GetRuneExtractItems
 * must return both carried items and GetRuneSetExtractItems only the carried set item.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PersonalExtractItemListTests
    {
        [Fact]
        public void RuneExtractionListsOfferOnlyItemsInTheLocalInventory()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("ExtractPlayer").AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4])); // a loaded character, whose favorites are known
            ItemDrop.ItemData carried = new ItemDrop.ItemData(), set = new ItemDrop.ItemData(), stored = new ItemDrop.ItemData();
            carried.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic });
            set.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, SetID = "Hel" });
            // The stored item matches the carried set item, so only its place in table storage
            // keeps it off both lists.
            stored.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, SetID = "Hel" });
            try
            {
                player.m_inventory.AddItem(carried);
                player.m_inventory.AddItem(set);
                EnchantingUIController.TableStorageItems.Add(stored);
                // Sequences are compared in order, so the carried items must come back in the
                // order they were added.
                Assert.Equal(new[] { carried, set }, EnchantingUIController.GetRuneExtractItems().Select(row => row.GetItem()));
                Assert.Equal(new[] { set }, EnchantingUIController.GetRuneSetExtractItems().Select(row => row.GetItem()));
            }
            finally
            {
                Player.m_localPlayer = previous;
                EnchantingUIController.TableStorageItems.Remove(stored);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
