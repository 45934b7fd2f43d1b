/*
 * Checks favorites kept with the character. A player and a wooden chest are built through
 * QuickStackSingleItemsTests.PlayerAndChest, inventory cells are toggled with
 * FavoriteClicks.Toggle, and quick stacking must leave the favorites in the inventory. Stackable
 * items are marked by name in the player's custom data, while single items such as a sword carry
 * their own mark in the item's custom data.
 */
using UnityEngine;
using Xunit;
using QuickStackStore;

namespace EpicLootProgressionFix.Tests
{
    public class PersistentFavoritesTests
    {
        /// <summary>
        /// Builds a bare ItemData with only name, type, stack limit and current stack set. A
        /// maxStack of 1 makes a single, gear-like item and 50 a stackable one.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int maxStack, int stack = 1)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            (item.m_shared.m_name, item.m_shared.m_itemType, item.m_shared.m_maxStackSize) = (name, type, maxStack);
            return item;
        }

        [Fact]
        public void FavoritesGoByTypeForStacksAndByItemForGearAndStayWithTheSavedCharacter()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject body = new GameObject("FavoritePlayer"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                // A new ZDOMan is built for the test, and the instance saved above is put back in
                // the finally block.
                new ZDOMan(64);
                Inventory chest = QuickStackSingleItemsTests.PlayerAndChest(body, chestBody, out Player player);
                chest.AddItem(Item("$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 10));
                chest.AddItem(Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1));
                // The chest already holds wood and an iron sword, so quick stacking has a
                // destination for each inventory item.
                player.m_inventory.AddItem(Item("$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 5), new Vector2i(0, 0));
                player.m_inventory.AddItem(Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1), new Vector2i(1, 0));
                player.m_inventory.AddItem(Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1), new Vector2i(2, 0));
                // An empty cell has nothing to favorite.
                Assert.False(FavoriteClicks.Toggle(player, new Vector2i(5, 3)));
                Assert.True(FavoriteClicks.Toggle(player, new Vector2i(0, 0)));
                Assert.True(FavoriteClicks.Toggle(player, new Vector2i(1, 0)));
                // Wood is favorite by its name, so any wood is; only the clicked sword is.
                Assert.True(PersistentFavorites.IsFavoriteItem(Item("$item_wood", ItemDrop.ItemData.ItemType.Material, 50)));
                Assert.False(PersistentFavorites.IsFavoriteItem(player.m_inventory.GetItemAt(2, 0)));
                QuickStackModule.DoQuickStack(player);
                // Only the favorited wood at (0,0) and sword at (1,0) stay, while the unmarked
                // sword at (2,0) goes to the chest.
                Assert.Equal(new[] { new Vector2i(0, 0), new Vector2i(1, 0) }, System.Linq.Enumerable.Select(player.m_inventory.GetAllItems(), item => item.m_gridPos));
                // Both are kept with the character: the type in its saved favorites, the sword by its own mark.
                Assert.Contains("$item_wood", player.m_customData["valheim.epiclootprogressionfix.favorites"]);
                Assert.Contains(player.m_inventory.GetItemAt(1, 0).m_customData.Keys, key => key.StartsWith("valheim.epiclootprogressionfix.favorite."));
                // Clicking again takes the favorite back.
                Assert.True(FavoriteClicks.Toggle(player, new Vector2i(1, 0)));
                Assert.False(PersistentFavorites.IsFavoriteItem(player.m_inventory.GetItemAt(1, 0)));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(chestBody);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
