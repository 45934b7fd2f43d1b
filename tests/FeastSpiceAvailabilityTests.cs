/*
 * Checks that the bog witch trader, found by her clone name, sells a spice whose required global
 * key is not set yet. Her mead, and the same spice sold by another trader, stay locked until
 * defeated_dragon is set. The test installs its own ZoneSystem to hold global keys, then restores
 * the previous one and destroys every object it made.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FeastSpiceAvailabilityTests
    {
        [Fact]
        public void TheBogWitchSellsSpicesWithoutTheirBossKey()
        {
            _ = StartedPlugin.Plugin;
            ZoneSystem zones = ZoneSystem.instance;
            GameObject world = new GameObject("SpiceWorld"), spice = new GameObject("SpiceMountains"), mead = new GameObject("MeadTasty");
            // The witch is named as a spawned clone of her prefab, while the other trader has a
            // plain name.
            Trader witch = new GameObject("BogWitch(Clone)").AddComponent<Trader>(), haldor = new GameObject("Haldor").AddComponent<Trader>();
            try
            {
                world.AddComponent<ZoneSystem>();
                // Each sold item needs the dragon key; AddComponent gives its prefab the ItemDrop
                // that the trade item points to.
                Trader.TradeItem Sold(GameObject prefab) => new Trader.TradeItem { m_prefab = prefab.AddComponent<ItemDrop>(), m_requiredGlobalKey = "defeated_dragon" };
                Trader.TradeItem witchSpice = Sold(spice), witchMead = Sold(mead);
                witch.m_items.AddRange(new[] { witchSpice, witchMead });
                // Haldor sells the very same spice prefab, so the exception depends on the trader,
                // not the item.
                haldor.m_items.Add(new Trader.TradeItem { m_prefab = witchSpice.m_prefab, m_requiredGlobalKey = "defeated_dragon" });
                // Before the boss falls: the witch sells the spice but not the mead; another trader sells neither.
                Assert.Equal(new[] { witchSpice }, witch.GetAvailableItems());
                Assert.Empty(haldor.GetAvailableItems());
                // Once the key is set, the witch lists both items in order and Haldor lists the
                // spice.
                ZoneSystem.instance.SetGlobalKey("defeated_dragon");
                Assert.Equal(new[] { witchSpice, witchMead }, witch.GetAvailableItems());
                Assert.Single(haldor.GetAvailableItems());
            }
            finally
            {
                ZoneSystem.instance = zones;
                foreach (GameObject gone in new[] { world, spice, mead, witch.gameObject, haldor.gameObject })
                    Object.Destroy(gone);
            }
        }
    }
}
