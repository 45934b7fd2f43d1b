using System;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AutomaticMeadPredictionTests
    {
        // A local player at 100 of 100 health carrying `meads` healing meads, in a world with a network.
        private static void WithMeads(int meads, Action<Player, ItemDrop.ItemData> test)
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, Player local, ObjectDB items) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer, ObjectDB.instance);
            GameObject world = new GameObject("PredictionWorld");
            new ZDOMan(64);
            new ZRoutedRpc(true);
            world.AddComponent<ZNet>();
            world.AddComponent<ObjectDB>();
            Player player = Player.m_localPlayer = new GameObject("PredictionPlayer", typeof(ZNetView)).AddComponent<Player>();
            try
            {
                StatusEffect healing = ScriptableObject.CreateInstance<StatusEffect>();
                healing.name = "MeadHealthMinor";
                ItemDrop.ItemData mead = new ItemDrop.ItemData { m_stack = meads };
                (mead.m_shared.m_itemType, mead.m_shared.m_foodRegen, mead.m_shared.m_consumeStatusEffect) = (ItemDrop.ItemData.ItemType.Consumable, 5f, healing);
                player.m_inventory = new Inventory("Pack", null, 4, 4);
                player.m_inventory.AddItem(mead);
                player.m_health = player.m_maxHealth = 100f;
                test(player, mead);
            }
            finally
            {
                ZDOExtraData.Release(player.GetComponent<ZNetView>().GetZDO().m_uid);
                UnityEngine.Object.Destroy(player.gameObject);
                UnityEngine.Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer, ObjectDB.instance) = (net, objects, routes, local, items);
            }
        }

        private static bool Hit(Player player, float damage)
        {
            HitData hit = new HitData { m_damage = { m_blunt = damage } };
            player.ApplyDamage(hit, false, false, default);
            return player.GetSEMan().HaveStatusEffect("MeadHealthMinor".GetStableHashCode());
        }

        [Fact]
        public void NoMeadIsDrunkAheadOfAHitOnlyAfterOneThatLeftHealthLow()
        {
            WithMeads(3, (player, mead) =>
            {
                EquipmentEffectCache.Store(player, MagicEffectType.AutoMead, 1f);
                // EpicLoot's own prediction would drink before a hit that kills; the player dies with the meads.
                player.ApplyDamage(new HitData { m_damage = { m_blunt = 150f } }, false, false, default);
                Assert.Equal(3, mead.m_stack);
                // A hit that leaves a fifth of the health drinks exactly one after it lands.
                (player.m_dead, player.m_health) = (false, 100f);
                player.ApplyDamage(new HitData { m_damage = { m_blunt = 80f } }, false, false, default);
                Assert.Equal(2, mead.m_stack);
            });
        }

        [Fact]
        public void AutoMeadDrinksAHealingMeadWhenAHitLeavesHealthLow()
        {
            WithMeads(2, (player, mead) =>
            {
                // Without AutoMead, or with health left high, no mead is drunk.
                Assert.False(Hit(player, 75f));
                player.m_health = 100f;
                EquipmentEffectCache.Store(player, MagicEffectType.AutoMead, 1f);
                Assert.False(Hit(player, 10f));
                // A hit that leaves a quarter of the health drinks one.
                Assert.True(Hit(player, 65f));
                Assert.Equal(1, mead.m_stack);
            });
        }
    }
}
