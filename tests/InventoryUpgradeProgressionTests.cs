/*
 * Checks how Haldor's bag-row upgrades are gated by boss keys. After defeated_gdking, only
 * invslot1 is offered. Once defeated_bonemass and defeated_goblinking are set, a third row with
 * InventoryUpgradeProgression.ThirdPurchaseKey at price 3000 is appended to his items. Calling
 * GetAvailableItems twice still leaves three items, so the row is added once. A trader with
 * another name, or a Haldor without invslot2, gets nothing added. ZoneSystem.instance is replaced
 * and restored afterwards.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class InventoryUpgradeProgressionTests
    {
        /// <summary>
        /// Every row raises the invrows key by one; only the buy key differs between rows.
        /// </summary>
        private static Trader.TradeItem Row(string buyKey) => new Trader.TradeItem { m_buyKey = buyKey, m_incrementKey = "invrows", m_incrementAmount = 1 };

        [Fact]
        public void HaldorsBagRowsWaitForLaterBossesAndAThirdRowIsAddedOnce()
        {
            _ = StartedPlugin.Plugin;
            ZoneSystem zones = ZoneSystem.instance;
            GameObject world = new GameObject("TraderWorld");
            try
            {
                ZoneSystem.instance = world.AddComponent<ZoneSystem>();
                ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                Trader haldor = world.AddComponent<Trader>();
                haldor.m_name = "$npc_haldor";
                haldor.m_items.AddRange(new[] { Row("invslot1"), Row("invslot2") });
                // After the Elder only the first row is for sale; the second waits for Bonemass.
                Assert.Equal(new[] { "invslot1" }, haldor.GetAvailableItems().Select(item => item.m_buyKey));
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                ZoneSystem.instance.SetGlobalKey("defeated_goblinking");
                haldor.GetAvailableItems();
                Trader.TradeItem third = haldor.GetAvailableItems().Last();
                Assert.Equal(3, haldor.m_items.Count);
                Assert.Equal((InventoryUpgradeProgression.ThirdPurchaseKey, 3000), (third.m_buyKey, third.m_price));
                // Another trader, or Haldor without the second row, gets nothing added.
                Trader other = world.AddComponent<Trader>();
                other.m_name = "$npc_hildir";
                other.m_items.Add(Row("invslot2"));
                Trader bare = world.AddComponent<Trader>();
                bare.m_name = "$npc_haldor";
                bare.m_items.Add(Row("invslot1"));
                Assert.Equal((1, 1), (other.GetAvailableItems().Count, bare.GetAvailableItems().Count));
            }
            finally
            {
                Object.Destroy(world);
                ZoneSystem.instance = zones;
            }
        }
    }
}
