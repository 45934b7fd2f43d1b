/*
 * Checks that a store lets a full inventory buy an offer when an existing partial stack has room
 * for all of it. It must refuse when the stack lacks room, and then take no coins. It uses the
 * coin-refresh test's helpers with a two-cell inventory that holds coins and a 30-arrow quiver.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TraderStackingTests
    {
        [Fact]
        public void AFullBagCanBuyWhatFitsOnItsPartialStacks()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject world = new GameObject("StackingTraderWorld");
            try
            {
                ItemDrop coins = TraderCoinRefreshTests.Prefab(world, "Coins", 999), arrows = TraderCoinRefreshTests.Prefab(world, "ArrowWood", 100);
                (StoreGui store, Trader trader, Player player) = TraderCoinRefreshTests.OpenStore(world, coins, 2);
                ItemDrop.ItemData quiver = TraderCoinRefreshTests.Stack(arrows, 30, 1);
                player.m_inventory.GetAllItems().AddRange(new[] { TraderCoinRefreshTests.Stack(coins, 100, 0), quiver });
                // The offer is 50 arrows for 10 coins.
                Trader.TradeItem offer = new Trader.TradeItem { m_prefab = arrows, m_stack = 50, m_price = 10 };
                trader.m_items.Add(offer);
                store.Show(trader);
                store.SelectItem(offer);
                // Frame runs Update, which sets whether the buy button is interactable; Buy calls
                // the private BuySelectedItem directly.
                void Frame() => AccessTools.Method(typeof(StoreGui), "Update").Invoke(store, null);
                void Buy() => AccessTools.Method(typeof(StoreGui), "BuySelectedItem").Invoke(store, null);
                // No free cell, but 70 arrows of room on the quiver take the 50 on offer.
                Frame();
                Assert.True(store.m_buyButton.interactable);
                Buy();
                Assert.Equal((80, 90), (quiver.m_stack, player.m_inventory.CountItems("$item_Coins")));
                // With 20 of room left, the offer is refused and no coin is taken.
                Frame();
                Assert.False(store.m_buyButton.interactable);
                Buy();
                Assert.Equal((80, 90), (quiver.m_stack, player.m_inventory.CountItems("$item_Coins")));
            }
            finally
            {
                Object.Destroy(world);
                Player.m_localPlayer = local;
            }
        }
    }
}
