using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FracturingKnockbackTests
    {
        [Fact]
        public void FracturingBoltPushesEachTargetOncePerCast()
        {
            _ = StartedPlugin.Plugin;
            GameObject caster = new GameObject("FractureCaster"), troll = new GameObject("FractureTroll", typeof(SphereCollider));
            GameObject[] shots = new GameObject[3];
            try
            {
                Player player = caster.AddComponent<Player>();
                Character target = troll.AddComponent<Character>();
                (target.m_faction, target.m_health, troll.transform.position) = (Character.Faction.AnimalsVeg, 1000f, new Vector3(0f, 0f, 5f));
                float Shoot(int index, string name)
                {
                    target.m_pushForce = Vector3.zero;
                    Projectile shot = (shots[index] = new GameObject(name)).AddComponent<Projectile>();
                    (shot.m_aoe, shot.m_attackForce) = (2f, 10f);
                    shot.Setup(player, Vector3.forward * 20f, 0f, new HitData { m_damage = { m_blunt = 5f } }, null, null);
                    shot.OnHit(troll.GetComponent<Collider>(), troll.transform.position, false, Vector3.back);
                    return target.m_pushForce.magnitude;
                }
                // The bolt strikes the troll and its blast catches it again: it is pushed once per cast.
                Assert.Equal(10f, Shoot(0, "staff_clusterbombstaff_projectile"), 3);
                Assert.Equal(10f, Shoot(1, "staff_clusterbombstaff_projectile"), 3);
                // Any other blasting projectile pushes on both.
                Assert.Equal(20f, Shoot(2, "FractureFireball"), 3);
            }
            finally
            {
                foreach (GameObject gameObject in shots) if (gameObject) Object.Destroy(gameObject);
                Object.Destroy(caster);
                Object.Destroy(troll);
            }
        }
    }
}
