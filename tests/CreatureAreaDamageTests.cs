/*
 * Checks that a creature's level scales the damage of its area effects and projectiles, while a
 * player's damage is unchanged. Burn attaches a fresh Aoe with 30 fire damage to a shared object,
 * sets it up for an owner, hits a Destructible with 100 health and reads the health left. Both
 * components are removed each time, so the next call starts clean.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureAreaDamageTests
    {
        [Fact]
        public void ACreaturesAreasAndProjectilesHitWithItsLevelDamage()
        {
            _ = StartedPlugin.Plugin;
            Character troll = new GameObject("AreaTroll").AddComponent<Character>();
            Player player = new GameObject("AreaPlayer").AddComponent<Player>();
            GameObject blast = new GameObject("AreaBlast"), rock = new GameObject("AreaRock", typeof(SphereCollider)), bolt = new GameObject("AreaBolt");
            try
            {
                // A three-star troll deals twice the damage at StarLevelSystem's half a level's damage per level.
                troll.SetLevel(3);
                float Burn(Character owner)
                {
                    Aoe aoe = blast.AddComponent<Aoe>();
                    aoe.m_damage.m_fire = 30f;
                    aoe.Setup(owner, Vector3.zero, 0f, null, null, null);
                    Destructible destructible = rock.AddComponent<Destructible>();
                    destructible.m_health = 100f;
                    aoe.OnHit(rock.GetComponent<Collider>(), rock.transform.position);
                    Object.DestroyImmediate(aoe);
                    Object.DestroyImmediate(destructible);
                    // m_health is read from the managed object after DestroyImmediate; its field
                    // still holds the value left by the hit.
                    return destructible.m_health;
                }
                // Worked: level 3 is two levels above 1, each adding half, so the 30 fire doubles
                // to 60, and 100 minus 60 leaves 40.
                Assert.Equal(40f, Burn(troll));
                // A player's area keeps its damage.
                Assert.Equal(70f, Burn(player));
                // A projectile is scaled once, when it is set up.
                Projectile arrow = bolt.AddComponent<Projectile>();
                arrow.m_damage.m_pierce = 10f;
                arrow.Setup(troll, Vector3.forward, 0f, null, null, null);
                // Setup doubles the 10 pierce to 20 for the three-star troll, and the scaled value
                // is stored on the projectile itself.
                Assert.Equal(20f, arrow.m_damage.m_pierce);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { troll.gameObject, player.gameObject, blast, rock, bolt }) Object.Destroy(gameObject);
            }
        }
    }
}
