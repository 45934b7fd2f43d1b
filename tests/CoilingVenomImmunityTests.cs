/*
 * Checks that Coiling Venom lets a poison-immune target take the poison part of a hit as physical
 * damage. Strike resets the target to 100 health, hits it with 30 slash plus 10 poison from the
 * player, and returns the health lost. The test builds a small world with a ZDOMan, a ZNet and a
 * networked local player, stores the effect value straight into EquipmentEffectCache, and puts the
 * saved singletons back afterward.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CoilingVenomImmunityTests
    {
        private static float Strike(Player player, Character target)
        {
            // Both fields are reset, so each strike starts from 100 and the returned loss is that
            // strike's damage alone.
            target.m_health = target.m_maxHealth = 100f;
            HitData hit = new HitData { m_damage = { m_slash = 30f, m_poison = 10f } };
            hit.SetAttacker(player);
            target.Damage(hit);
            return 100f - target.m_health;
        }

        [Fact]
        public void PoisonImmuneTargetsTakeTheVenomShareAsPhysicalDamage()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, Player local) = (ZNet.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("VenomWorld");
            // Constructed only so it becomes ZDOMan.instance, which is why that instance is saved
            // and restored.
            new ZDOMan(64);
            world.AddComponent<ZNet>();
            Player player = Player.m_localPlayer = new GameObject("VenomPlayer", typeof(ZNetView)).AddComponent<Player>();
            Character skeleton = new GameObject("Skeleton").AddComponent<Character>(), boar = new GameObject("Boar").AddComponent<Character>();
            try
            {
                EquipmentEffectCache.Store(player, MagicEffectType.CoilingVenom, 25f);
                skeleton.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
                // A quarter of 40 went to poison: the immune skeleton takes the whole 40 as slash.
                Assert.Equal(40f, Strike(player, skeleton), 3);
                // The boar has no poison immunity, so it takes the full 40 as slash and poison
                // together.
                Assert.Equal(40f, Strike(player, boar), 3);
                // Without Coiling Venom, the poison is simply lost on the skeleton.
                EquipmentEffectCache.Store(player, MagicEffectType.CoilingVenom, 0f);
                Assert.Equal(30f, Strike(player, skeleton), 3);
            }
            finally
            {
                // Releases the extra data kept under the player's ZDO uid while the ZNetView still
                // exists.
                ZDOExtraData.Release(player.GetComponent<ZNetView>().GetZDO().m_uid);
                (ZNet.instance, ZDOMan.instance, Player.m_localPlayer) = (net, objects, local);
                Object.Destroy(world);
                foreach (Character character in new Character[] { player, skeleton, boar })
                    Object.Destroy(character.gameObject);
            }
        }
    }
}
