using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StashFavoriteProtectionTests
    {
        [Fact]
        public void TheEnchantingTableStashRefusesAFavoriteInTheInventory()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("FavoritePlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.Load(new ZPackage(new byte[4]));
                ItemDrop.ItemData Stone()
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = 10 };
                    (item.m_shared.m_name, item.m_shared.m_maxStackSize) = ("$item_stone", 50);
                    return item;
                }
                ItemDrop.ItemData Resin()
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = 10 };
                    (item.m_shared.m_name, item.m_shared.m_maxStackSize) = ("$item_resin", 50);
                    return item;
                }
                player.m_inventory.AddItem(Stone(), new Vector2i(0, 0));
                player.m_inventory.AddItem(Resin(), new Vector2i(1, 0));
                ItemDrop.ItemData stone = player.m_inventory.GetItemAt(0, 0), resin = player.m_inventory.GetItemAt(1, 0);
                Assert.True(FavoriteClicks.Toggle(player, new Vector2i(0, 0)));
                // An item outside the inventory is not the player's favorite.
                Assert.False(StashCatalog.IsStashable(stone));
                Assert.True(StashCatalog.IsStashable(resin));
                Assert.True(StashCatalog.IsStashable(Stone()));
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
