/*
 * Provides helpers that the trader tests share: item prefabs, cloned stacks, and an open store
 * with a local player. It also checks that the store's private m_listed list is rebuilt on a frame
 * only when the player's coin count has changed. StoreGui.Update is invoked by reflection to run
 * one frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TraderCoinRefreshTests
    {
        /// <summary>
        /// Parents the prefab under the given object so destroying that object removes it too. The
        /// shared name gets an "$item_" prefix, the form that RemoveItem and CountItems look up.
        /// </summary>
        internal static ItemDrop Prefab(GameObject parent, string name, int maxStack)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(parent.transform);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize) = ("$item_" + name, maxStack);
            return drop;
        }

        /// <summary>
        /// Clones the prefab's item data into a stack of the given size at column x of row 0.
        /// </summary>
        internal static ItemDrop.ItemData Stack(ItemDrop prefab, int stack, int x)
        {
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            (item.m_stack, item.m_gridPos) = (stack, new Vector2i(x, 0));
            return item;
        }

        // A trader's screen open for a local player carrying coins.
        internal static (StoreGui, Trader, Player) OpenStore(GameObject world, ItemDrop coins, int width)
        {
            // Makes the new player the local player, so callers must save and restore the previous
            // one. Its inventory is one row of the given width.
            Player player = Player.m_localPlayer = world.AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, width, 1);
            GameObject screen = new GameObject("Store");
            screen.transform.SetParent(world.transform);
            StoreGui store = screen.AddComponent<StoreGui>();
            (store.m_rootPanel, store.m_coinPrefab, store.m_buyButton) = (new GameObject("Panel"), coins, Ui.Child<Button>(screen, "Buy"));
            // Everything is parented under the world or the screen so one Destroy of the world
            // cleans it up.
            store.m_rootPanel.transform.SetParent(screen.transform);
            Trader trader = new GameObject("Trader").AddComponent<Trader>();
            trader.transform.SetParent(world.transform);
            return (store, trader, player);
        }

        [Fact]
        public void TheListIsRebuiltOnceWhenTheCoinsChange()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject world = new GameObject("TraderWorld");
            try
            {
                ItemDrop coins = Prefab(world, "Coins", 999), arrows = Prefab(world, "ArrowWood", 100);
                (StoreGui store, Trader trader, Player player) = OpenStore(world, coins, 4);
                // 100 coins sit in column 0.
                player.m_inventory.GetAllItems().Add(Stack(coins, 100, 0));
                trader.m_items.Add(new Trader.TradeItem { m_prefab = arrows, m_price = 10 });
                // Show lists the single arrow offer.
                store.Show(trader);
                var update = AccessTools.Method(typeof(StoreGui), "Update");
                // Reads the store's private list of offers as last listed.
                List<Trader.TradeItem> Listed() => Traverse.Create(store).Field("m_listed").GetValue<List<Trader.TradeItem>>();
                // A new offer shows at the next listing: not while the coins stay as listed...
                trader.m_items.Add(new Trader.TradeItem { m_prefab = coins, m_price = 1 });
                // The coins are unchanged, so this frame leaves the list at one entry although a
                // second offer now exists.
                update.Invoke(store, null);
                Assert.Single(Listed());
                // ...but on the first frame after the coins change (100 to 70).
                player.m_inventory.RemoveItem("$item_Coins", 30);
                update.Invoke(store, null);
                Assert.Equal(2, Listed().Count);
                // Removing an offer with no coin change leaves the list at two, showing that it is
                // not rebuilt every frame.
                trader.m_items.RemoveAt(1);
                update.Invoke(store, null);
                Assert.Equal(2, Listed().Count);
            }
            finally
            {
                // Destroying the world removes the player, store, trader and prefabs made by the
                // helpers.
                Object.Destroy(world);
                Player.m_localPlayer = local;
            }
        }
    }
}
