/*
 * Checks that the clusterbomb staff's bolt and the splinter it bursts into push a troll only once
 * per cast, while another projectile with the same splinter pushes on both hits. Cast zeroes the
 * push, fires a fresh copy of the named bolt at the troll 5 units ahead, steps 20 frames and reads
 * the push built up. Cloned projectiles left behind are found by name and destroyed afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FracturingKnockbackTests
    {
        [Fact]
        public void FracturingBoltAndItsSplintersPushEachTargetOncePerCast()
        {
            _ = StartedPlugin.Plugin;
            GameObject prefabs = new GameObject("FracturePrefabs"), caster = new GameObject("FractureCaster"), troll = new GameObject("FractureTroll", typeof(SphereCollider));
            // The holder is inactive so the projectile templates under it stay idle; Cast
            // instantiates clones at the root, which do fly.
            prefabs.SetActive(false);
            try
            {
                Player player = caster.AddComponent<Player>();
                Character target = troll.AddComponent<Character>();
                (target.m_faction, target.m_health, troll.transform.position) = (Character.Faction.AnimalsVeg, 1000f, new Vector3(0f, 0f, 5f));
                Projectile splinter = WakingScene.Prefab<Projectile>(prefabs, "staff_clusterbombstaff_splinter_projectile");
                float Cast(string name)
                {
                    // Zeroed so each cast's magnitude stands on its own.
                    target.m_pushForce = Vector3.zero;
                    Projectile bolt = WakingScene.Prefab<Projectile>(prefabs, name);
                    bolt.m_spawnOnHit = splinter.gameObject;
                    // Each hit carries a push of 10, so one push reads 10 and two read 20.
                    Object.Instantiate(bolt.gameObject).GetComponent<Projectile>().Setup(player, Vector3.forward * 20f, 0f, new HitData { m_damage = { m_blunt = 5f }, m_pushForce = 10f }, null, null);
                    for (int i = 0; i < 20; i++) Frames.Step();
                    return target.m_pushForce.magnitude;
                }
                // The bolt strikes the troll and bursts, and its splinter strikes it again: it is pushed once per cast.
                Assert.Equal(10f, Cast("staff_clusterbombstaff_projectile"), 3);
                // A second cast again reads 10, so the once-per-cast rule starts over with each
                // cast rather than shielding the troll for good.
                Assert.Equal(10f, Cast("staff_clusterbombstaff_projectile"), 3);
                // Any other bursting projectile pushes on both hits.
                Assert.Equal(20f, Cast("FractureFireball"), 3);
            }
            finally
            {
                foreach (Projectile shot in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)) if (shot.name.EndsWith("(Clone)")) Object.Destroy(shot.gameObject);
                foreach (GameObject gameObject in new[] { prefabs, caster, troll }) Object.Destroy(gameObject);
            }
        }
    }
}
