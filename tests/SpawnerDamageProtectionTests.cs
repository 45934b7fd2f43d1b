/*
 * Checks that area damage from an Aoe leaves a spawner untouched unless it is hit directly, while
 * an ordinary object takes the full blast. The nest differs from the rock only by its name and its
 * child SpawnArea. The finally destroys the explosion, nest, rock and area objects.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpawnerDamageProtectionTests
    {
        [Fact]
        public void AreaDamageSparesSpawnersThatAreNotHitDirectly()
        {
            _ = StartedPlugin.Plugin;
            GameObject blast = new GameObject("Explosion"), nest = new GameObject("Spawner_GreydwarfNest", typeof(SphereCollider)), rock = new GameObject("Rock", typeof(SphereCollider));
            GameObject area = new GameObject("SpawnArea", typeof(SpawnArea));
            area.transform.SetParent(nest.transform);
            try
            {
                Aoe aoe = blast.AddComponent<Aoe>();
                aoe.m_damage.m_fire = 30f;
                // Gives the target a Destructible with 100 health, runs one Aoe hit on its
                // collider at its own position, and returns the health left.
                float Burn(GameObject target)
                {
                    Destructible destructible = target.AddComponent<Destructible>();
                    destructible.m_health = 100f;
                    aoe.OnHit(target.GetComponent<Collider>(), target.transform.position);
                    return destructible.m_health;
                }
                // The spawner keeps its health; an ordinary rock burns.
                Assert.Equal(100f, Burn(nest));
                // The rock takes the full fire damage: 100 - 30 = 70.
                Assert.Equal(70f, Burn(rock));
                // A direct blow still breaks the spawner.
                HitData blow = new HitData();
                blow.m_damage.m_blunt = 40f;
                // Calling Damage straight on the Destructible is the direct blow, and it is not
                // spared: 100 - 40 blunt = 60.
                nest.GetComponent<Destructible>().Damage(blow);
                Assert.Equal(60f, nest.GetComponent<Destructible>().m_health);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { blast, nest, rock, area }) Object.Destroy(gameObject);
            }
        }
    }
}
