using EpicLoot;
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
                world.AddComponent<ObjectDB>();
                ItemDrop.ItemData ring = EpicAssets.AssetBundle.LoadAsset<GameObject>("Andvaranaut").GetComponent<ItemDrop>().m_itemData;
                // The ring asset itself stays plain.
                Assert.False(ring.IsMagic());
                Assert.Null(ring.m_shared.m_equipStatusEffect);
                Assert.True(new SecretStashItemInfo("Andvaranaut", ring.Clone(), new Currencies(), false).Item.HasMagicEffect(MagicEffectType.Andvaranaut));
                Assert.False(new SecretStashItemInfo("Andvaranaut", ring.Clone(), new Currencies(), true).Item.IsMagic());
                Assert.False(new SecretStashItemInfo("Wishbone", ring.Clone(), new Currencies(), false).Item.IsMagic());
                // Wearing the enchantment grants the finder; taking it off removes it.
                Player.m_localPlayer = player;
                EquipmentEffectCache.Store(player, MagicEffectType.Andvaranaut, 1f);
                for (int frame = 0; frame < 30; frame++) Frames.Step();
                Assert.True(player.GetSEMan().HaveStatusEffect(AndvaranautEnchantment.Finder.NameHash()));
                EquipmentEffectCache.Store(player, MagicEffectType.Andvaranaut, 0f);
                for (int frame = 0; frame < 30; frame++) Frames.Step();
                Assert.False(player.GetSEMan().HaveStatusEffect(AndvaranautEnchantment.Finder.NameHash()));
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer) = (db, local);
            }
        }
    }
}
