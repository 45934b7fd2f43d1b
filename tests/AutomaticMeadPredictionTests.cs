using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AutomaticMeadPredictionTests
    {
        [Fact]
        public void NoMeadIsDrunkAheadOfAHitOnlyAfterOneThatLeftHealthLow()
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
                ItemDrop.ItemData mead = new ItemDrop.ItemData { m_stack = 3 };
                (mead.m_shared.m_itemType, mead.m_shared.m_foodRegen, mead.m_shared.m_consumeStatusEffect) = (ItemDrop.ItemData.ItemType.Consumable, 5f, healing);
                player.m_inventory = new Inventory("Pack", null, 4, 4);
                player.m_inventory.AddItem(mead);
                player.m_health = player.m_maxHealth = 100f;
                EquipmentEffectCache.Store(player, MagicEffectType.AutoMead, 1f);
                // EpicLoot's own prediction would drink before a hit that kills; the player dies with the meads.
                player.ApplyDamage(new HitData { m_damage = { m_blunt = 150f } }, false, false, default);
                Assert.Equal(3, mead.m_stack);
                // A hit that leaves a fifth of the health drinks exactly one after it lands.
                (player.m_dead, player.m_health) = (false, 100f);
                player.ApplyDamage(new HitData { m_damage = { m_blunt = 80f } }, false, false, default);
                Assert.Equal(2, mead.m_stack);
            }
            finally
            {
                ZDOExtraData.Release(player.GetComponent<ZNetView>().GetZDO().m_uid);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer, ObjectDB.instance) = (net, objects, routes, local, items);
            }
        }
    }
}
