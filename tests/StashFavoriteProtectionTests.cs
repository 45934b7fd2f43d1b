/*
 * Checks which items the enchanting table stash accepts once the player has a favorite in the
 * inventory. The favorited stone is refused, while resin and a separate stone stack made outside
 * the inventory are accepted. The local player is saved and restored.
 */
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
                // Sets up the player's favorited stone and the resin the checks below use.
                FavoriteClicks.FavoritedStone(body, out ItemDrop.ItemData stone, out ItemDrop.ItemData resin);
                // An item outside the inventory is not the player's favorite.
                Assert.False(StashCatalog.IsStashable(stone));
                Assert.True(StashCatalog.IsStashable(resin));
                Assert.True(StashCatalog.IsStashable(FavoriteClicks.Stack("$item_stone")));
            }
            finally
            {
                // Destroys the body that FavoritedStone set up, then puts the saved local player
                // back.
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
