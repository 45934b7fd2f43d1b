/*
 * Measures the damage an Aoe deals to a 1000-health Destructible from 100 slash. The attacker is a
 * player with Swords at level 130, once with m_useAttackSettings on and once with it off. Each Hit
 * adds a fresh Aoe and Destructible and removes them at once, so the two measurements share no
 * state. The copied-attack hit must land between 85 and 100, the plain hit between 100 and 107.5.
 * AreaSkillRoll.Repeated must be false afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AreaSkillRollTests
    {
        [Fact]
        public void AnAreaThatCopiesItsAttackRollsTheSkillAtMostAtFullDamage()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("AreaRollPlayer", typeof(Skills));
            GameObject blast = new GameObject("AreaRollBlast"), rock = new GameObject("AreaRollRock", typeof(SphereCollider));
            try
            {
                Player player = body.AddComponent<Player>();
                body.GetComponent<Skills>().GetSkill(Skills.SkillType.Swords).m_level = 130f;
                float Hit(bool useAttackSettings)
                {
                    Aoe aoe = blast.AddComponent<Aoe>();
                    aoe.m_damage.m_slash = 100f;
                    aoe.m_skill = Skills.SkillType.Swords;
                    aoe.m_useAttackSettings = useAttackSettings;
                    aoe.Setup(player, Vector3.zero, 0f, new HitData(), null, null);
                    Destructible destructible = rock.AddComponent<Destructible>();
                    destructible.m_health = 1000f;
                    aoe.OnHit(rock.GetComponent<Collider>(), rock.transform.position);
                    Object.DestroyImmediate(aoe);
                    Object.DestroyImmediate(destructible);
                    // Damage dealt is 1000 minus the health left. For example, 915 left means 85,
                    // the lowest copied roll of 0.85 × 100.
                    return 1000f - destructible.m_health;
                }
                // Level 130 rolls between 1.075 and 1 for a plain area; an area that copied its attack is capped at 0.85 to 1.
                float copied = Hit(true);
                // The bounds 100.01 here and 99.99 below leave a small float margin around exactly
                // 100.
                Assert.InRange(copied, 85f, 100.01f);
                float plain = Hit(false);
                Assert.InRange(plain, 99.99f, 107.5f);
                Assert.False(AreaSkillRoll.Repeated);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { body, blast, rock }) Object.Destroy(gameObject);
            }
        }
    }
}
