using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AutomaticMeadTests
    {
        private static bool Hit(Player player, float damage)
        {
            HitData hit = new HitData { m_damage = { m_blunt = damage } };
            player.ApplyDamage(hit, false, false, default);
            return player.GetSEMan().HaveStatusEffect("MeadHealthMinor".GetStableHashCode());
        }

        [Fact]
        public void AutoMeadDrinksAHealingMeadWhenAHitLeavesHealthLow()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, Player local, ObjectDB items) = (ZNet.instance, ZDOMan.instance, Player.m_localPlayer, ObjectDB.instance);
            GameObject world = new GameObject("MeadWorld");
            new ZDOMan(64);
            world.AddComponent<ZNet>();
            world.AddComponent<ObjectDB>();
            Player player = Player.m_localPlayer = new GameObject("MeadPlayer", typeof(ZNetView)).AddComponent<Player>();
            try
            {
                StatusEffect healing = ScriptableObject.CreateInstance<StatusEffect>();
                healing.name = "MeadHealthMinor";
                ItemDrop.ItemData mead = new ItemDrop.ItemData { m_stack = 2 };
                (mead.m_shared.m_itemType, mead.m_shared.m_foodRegen, mead.m_shared.m_consumeStatusEffect) = (ItemDrop.ItemData.ItemType.Consumable, 5f, healing);
                player.m_inventory = new Inventory("Pack", null, 4, 4);
                player.m_inventory.AddItem(mead);
                player.m_health = player.m_maxHealth = 100f;
                // Without AutoMead, or with health left high, no mead is drunk.
                Assert.False(Hit(player, 75f));
                player.m_health = 100f;
                EquipmentEffectCache.Store(player, MagicEffectType.AutoMead, 1f);
                Assert.False(Hit(player, 10f));
                // A hit that leaves a quarter of the health drinks one.
                Assert.True(Hit(player, 65f));
                Assert.Equal(1, mead.m_stack);
            }
            finally
            {
                ZDOExtraData.Release(player.GetComponent<ZNetView>().GetZDO().m_uid);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, Player.m_localPlayer, ObjectDB.instance) = (net, objects, local, items);
            }
        }
    }
}
