/*
 * Checks that a player's ranged bow hits landing within the same short window all get the backstab
 * bonus on a creature. A hit from another player does not, and neither does the same player's hit
 * after 0.3 s more of frames. The target has 1000 health so no arrow kills it. Arrow returns the
 * health lost, so 10 pierce tripled by a backstab bonus of 3 reads as 30.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class VolleySneakAttackTests
    {
        [Fact]
        public void ArrowsOfOneVolleyAllSneakAttack()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("SneakWorld"), archer = null, friend = null, deer = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                (archer, friend, deer) = (new GameObject("Archer", typeof(ZNetView)), new GameObject("Friend", typeof(ZNetView)), new GameObject("Deer", typeof(ZNetView)));
                Player shooter = archer.AddComponent<Player>(), other = friend.AddComponent<Player>();
                Character target = deer.AddComponent<Character>();
                // The target carries a MonsterAI, as a creature in the game does, and not just a
                // bare Character.
                deer.AddComponent<MonsterAI>();
                (target.m_health, target.m_maxHealth) = (1000f, 1000f);
                float Arrow(Player from)
                {
                    HitData hit = new HitData { m_skill = Skills.SkillType.Bows, m_ranged = true, m_backstabBonus = 3f };
                    hit.m_damage.m_pierce = 10f;
                    hit.SetAttacker(from);
                    float before = target.GetHealth();
                    target.Damage(hit);
                    return before - target.GetHealth();
                }
                Frames.Step(1f);
                // The volley's first and second arrow both triple.
                Assert.Equal(30f, Arrow(shooter), 3);
                // A second arrow from the same shooter with no frames stepped still triples, so
                // the first hit did not close the volley.
                Assert.Equal(30f, Arrow(shooter), 3);
                // Another archer's arrow is no part of it.
                Assert.Equal(10f, Arrow(other), 3);
                // Nor is a later shot.
                Frames.Step(0.3f);
                // After 0.3 s of frames the shooter's arrow is a new shot and deals the plain 10.
                Assert.Equal(10f, Arrow(shooter), 3);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, archer, friend, deer }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
