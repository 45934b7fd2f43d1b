/*
 * Fires a Projectile from the local player at a deer 20 m ahead and reads the deer's lost health.
 * Between Setup and OnHit, the QuarryMark value in EquipmentEffectCache changes. A non-zero value
 * stored at launch must apply, and when the launch value was zero, the value at landing applies.
 * ZDOMan, ZRoutedRpc, ZNet and the local player are replaced and restored afterwards.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuarryMarkInFlightTests
    {
        [Fact]
        public void ArrowLandsWithTheQuarryMarkItWasLoosedWith()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("QuarryWorld"), arrows = new GameObject("QuarryArrows");
            Player player = null;
            Character deer = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                player = Player.m_localPlayer = new GameObject("QuarryHunter", typeof(ZNetView)).AddComponent<Player>();
                deer = new GameObject("QuarryDeer", typeof(SphereCollider)).AddComponent<Character>();
                (deer.m_faction, deer.transform.position) = (Character.Faction.AnimalsVeg, new Vector3(0f, 0f, 20f));
                ItemDrop.ItemData bow = new ItemDrop.ItemData();
                (bow.m_shared.m_skillType, bow.m_shared.m_attack.m_bowDraw) = (Skills.SkillType.Bows, true);
                // Loosed with one mark, landing after the mark changed to another: returns the deer's damage taken.
                float Shoot(float atLaunch, float atLanding)
                {
                    // Health is reset on each shot, so 100 minus health is that shot's damage
                    // alone.
                    deer.m_health = deer.m_maxHealth = 100f;
                    EquipmentEffectCache.Store(player, MagicEffectType.QuarryMark, atLaunch);
                    Projectile arrow = arrows.AddComponent<Projectile>();
                    arrow.Setup(player, Vector3.forward * 50f, 0f, new HitData { m_damage = { m_pierce = 10f } }, bow, null);
                    EquipmentEffectCache.Store(player, MagicEffectType.QuarryMark, atLanding);
                    arrow.OnHit(deer.GetComponent<Collider>(), deer.transform.position, false, Vector3.back);
                    return 100f - deer.m_health;
                }
                // The mark held at launch counts, though it wore off in flight.
                Assert.Equal(15f, Shoot(50f, 0f), 3);
                // An arrow loosed unmarked reads the mark live when it lands.
                Assert.Equal(12f, Shoot(0f, 20f), 3);
            }
            finally
            {
                // Unity's boolean check skips whichever component was never created or is already
                // destroyed.
                foreach (Component component in new Component[] { player, deer }) if (component) Object.Destroy(component.gameObject);
                Object.Destroy(arrows);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, objects, routes, local);
            }
        }
    }
}
