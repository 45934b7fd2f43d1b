/*
 * Follows EpicLoot's Andvaranaut ring from asset to wearer. The ring prefab from the asset bundle
 * stays non-magic. A SecretStashItemInfo made under the Andvaranaut name, and not as a gamble,
 * carries the Andvaranaut effect. Buying through MerchantPanel adds an enchanted copy only for the
 * non-gamble row. Storing the effect in the equipment cache and stepping frames then adds the
 * finder status effect, and storing zero removes it. ObjectDB and the local player are saved and
 * restored, and leftover ring drops are destroyed.
 */
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AndvaranautEnchantmentTests
    {
        [Fact]
        public void OnlyBoughtRingsAreEnchantedAndWearingOneGrantsTheFinder()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RingWorld");
            Player player = new GameObject("RingPlayer").AddComponent<Player>();
            try
            {
                // A component added to an inactive object does not wake until the object is
                // activated. ObjectDB therefore wakes only after the ring is already in m_items.
                world.SetActive(false);
                // EpicLoot's ring is among the world's items.
                world.AddComponent<ObjectDB>().m_items.Add(EpicAssets.AssetBundle.LoadAsset<GameObject>("Andvaranaut"));
                world.SetActive(true);
                ItemDrop.ItemData ring = EpicAssets.AssetBundle.LoadAsset<GameObject>("Andvaranaut").GetComponent<ItemDrop>().m_itemData;
                // The ring asset itself stays plain.
                Assert.False(ring.IsMagic());
                Assert.Null(ring.m_shared.m_equipStatusEffect);
                // Only the Andvaranaut name with gamble false enchants. Flipping the last flag or
                // changing the name leaves the item plain. Each check uses its own clone, so one
                // result cannot alter the next.
                Assert.True(new SecretStashItemInfo("Andvaranaut", ring.Clone(), new Currencies(), false).Item.HasMagicEffect(MagicEffectType.Andvaranaut));
                Assert.False(new SecretStashItemInfo("Andvaranaut", ring.Clone(), new Currencies(), true).Item.IsMagic());
                Assert.False(new SecretStashItemInfo("Wishbone", ring.Clone(), new Currencies(), false).Item.IsMagic());
                // A ring bought from the trader's stock arrives enchanted; a gambled one stays plain.
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                MerchantPanel trader = world.AddComponent<MerchantPanel>();
                // One row is bought as stock and one as a gamble. The expected list further down
                // reads in that order: true for the stock row, false for the gambled one.
                foreach (bool gamble in new[] { false, true })
                {
                    BuyListElement row = world.AddComponent<BuyListElement>();
                    row.ItemInfo = new SecretStashItemInfo("Andvaranaut", ring.Clone(), new Currencies(), gamble);
                    trader.BuyItem(row);
                }
                Assert.Equal(new[] { true, false }, player.m_inventory.GetAllItems().ConvertAll(item => item.IsMagic()));
                // Wearing the enchantment grants the finder; taking it off removes it.
                EquipmentEffectCache.Store(player, MagicEffectType.Andvaranaut, 1f);
                // The status effect is not checked straight after the cache changes; thirty
                // stepped frames are allowed for it to be added, and again for it to be removed.
                for (int frame = 0; frame < 30; frame++) Frames.Step();
                Assert.True(player.GetSEMan().HaveStatusEffect(AndvaranautEnchantment.Finder.NameHash()));
                EquipmentEffectCache.Store(player, MagicEffectType.Andvaranaut, 0f);
                for (int frame = 0; frame < 30; frame++) Frames.Step();
                Assert.False(player.GetSEMan().HaveStatusEffect(AndvaranautEnchantment.Finder.NameHash()));
            }
            finally
            {
                // Any ItemDrop named Andvaranaut(Clone) left after the test is destroyed, so later
                // tests do not find it.
                foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (drop.name == "Andvaranaut(Clone)") Object.Destroy(drop.gameObject);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer) = (db, local);
            }
        }
    }
}
