/*
 * Checks that a catapult's load point refuses a stone the player has marked as favorite and still
 * accepts plain resin. Both items come from a shared helper, and the local player is put back
 * afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CatapultFavoritesTests
    {
        [Fact]
        public void AFavoritedItemIsNotLoadedIntoACatapult()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("FavoritePlayer"), catapultBody = new GameObject("Catapult");
            try
            {
                Player player = FavoriteClicks.FavoritedStone(body, out ItemDrop.ItemData stone, out ItemDrop.ItemData resin);
                Catapult catapult = catapultBody.AddComponent<Catapult>();
                Assert.False(catapult.OnLoadPointUse(player, stone));
                Assert.True(catapult.OnLoadPointUse(player, resin));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(catapultBody);
                Player.m_localPlayer = local;
            }
        }
    }
}
