/*
 * Checks that an area projectile trains the caster's ElementalMagic skill once per creature it
 * strikes. A level 50 player casts fireballs with a 2 m blast at trolls with 1000 health each.
 * Each Cast returns how far the skill accumulator grew during that shot.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PerTargetSkillXpTests
    {
        [Fact]
        public void ABlastTrainsOncePerCreatureItStrikes()
        {
            _ = StartedPlugin.Plugin;
            GameObject caster = new GameObject("XpCaster", typeof(Skills));
            // The trolls carry sphere colliders so that both the direct hit and the blast can find
            // them.
            GameObject first = new GameObject("XpTrollA", typeof(SphereCollider)), second = new GameObject("XpTrollB", typeof(SphereCollider));
            GameObject[] shots = new GameObject[3];
            try
            {
                Player player = caster.AddComponent<Player>();
                Skills skills = caster.GetComponent<Skills>();
                skills.GetSkill(Skills.SkillType.ElementalMagic).m_level = 50f;
                Character Troll(GameObject body, float x)
                {
                    Character troll = body.AddComponent<Character>();
                    (troll.m_faction, troll.m_health, body.transform.position) = (Character.Faction.AnimalsVeg, 1000f, new Vector3(x, 0f, 5f));
                    return troll;
                }
                // The trolls stand 1 m apart at z = 5, well inside a 2 m blast centred on the
                // first troll.
                Character a = Troll(first, 0f), b = Troll(second, 1f);
                float Cast(int index)
                {
                    float before = skills.GetSkill(Skills.SkillType.ElementalMagic).m_accumulator;
                    Projectile shot = (shots[index] = new GameObject("XpFireball")).AddComponent<Projectile>();
                    shot.m_aoe = 2f;
                    shot.Setup(player, Vector3.forward * 20f, 0f, new HitData { m_damage = { m_fire = 5f }, m_skill = Skills.SkillType.ElementalMagic }, null, null);
                    // OnHit is called directly on the first troll's collider at its position, so
                    // both the bolt and the blast land on it.
                    shot.OnHit(first.GetComponent<Collider>(), first.transform.position, false, Vector3.back);
                    return skills.GetSkill(Skills.SkillType.ElementalMagic).m_accumulator - before;
                }
                // The fireball strikes one troll and its blast catches both: one award for each troll.
                Assert.Equal(2f, Cast(0), 3);
                // With the second troll gone, the troll struck twice (bolt and blast) still trains once.
                second.transform.position = new Vector3(50f, 0f, 5f);
                // The third argument to Assert.Equal is a count of decimal places, so the gains
                // are compared to three places. At x = 50 the second troll lies far outside the 2
                // m blast.
                Assert.Equal(1f, Cast(1), 3);
                // A dead troll trains nothing.
                a.m_health = 0f;
                Assert.Equal(0f, Cast(2), 3);
            }
            finally
            {
                foreach (GameObject gameObject in shots) if (gameObject) Object.Destroy(gameObject);
                foreach (GameObject gameObject in new[] { caster, first, second }) Object.Destroy(gameObject);
            }
        }
    }
}
