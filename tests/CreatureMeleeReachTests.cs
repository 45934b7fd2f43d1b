/*
 * Checks that Attack.DoMeleeAttack lets a monster drawn larger than its prefab hit farther, while
 * the attack's m_attackRange still reads its base 1.5. The scene registers only a prefab named
 * ReachTroll, so a body with that name can be compared with its prefab, while ReachStranger has
 * none. Swings resets the victim's health, scales the body, places the victim along +z and reports
 * whether the blow took health.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureMeleeReachTests
    {
        [Fact]
        public void AnEnlargedMonsterSwingsAsFarAsItsBodyGrew()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scene = ZNetScene.instance;
            GameObject world = new GameObject("ReachWorld"), prefab = new GameObject("ReachTroll");
            GameObject troll = new GameObject("ReachTroll", typeof(SphereCollider)), other = new GameObject("ReachStranger", typeof(SphereCollider));
            GameObject victim = new GameObject("ReachVictim", typeof(SphereCollider));
            try
            {
                // The world is disabled while the prefab list is filled and enabled afterwards, so
                // ZNetScene wakes with ReachTroll already known.
                world.SetActive(false);
                world.AddComponent<ZNetScene>().m_prefabs.Add(prefab);
                world.SetActive(true);
                Character target = victim.AddComponent<Character>();
                (target.m_faction, target.m_health) = (Character.Faction.Players, 100f);
                bool Swings(GameObject body, float scale, float distance)
                {
                    target.m_health = 100f;
                    body.GetComponent<SphereCollider>().center = new Vector3(0f, 0.3f, 0f);
                    body.transform.localScale = Vector3.one * scale;
                    victim.transform.position = new Vector3(0f, 0.6f, distance);
                    // The Humanoid is added on the first call for a body and reused on later
                    // calls.
                    Humanoid monster = body.GetComponent<Humanoid>() ?? body.AddComponent<Humanoid>();
                    (monster.m_faction, monster.m_moveDir) = (Character.Faction.AnimalsVeg, Vector3.forward);
                    ItemDrop.ItemData club = new ItemDrop.ItemData();
                    club.m_shared.m_damages.m_blunt = 10f;
                    Attack attack = new Attack { m_character = monster, m_weapon = club };
                    attack.DoMeleeAttack();
                    // The field stays 1.5 even when the blow lands past it, so the wider reach
                    // never shows up in m_attackRange.
                    Assert.Equal(1.5f, attack.m_attackRange);
                    return target.GetHealth() < 100f;
                }
                // A troll drawn twice its prefab's size reaches a victim standing just past the native range.
                Assert.True(Swings(troll, 2f, 2.2f));
                // At its prefab's size it does not, nor does an enlarged creature whose prefab is unknown.
                Assert.False(Swings(troll, 1f, 2.2f));
                // Without a registered prefab there is no size to compare against, so doubling
                // this body adds no reach.
                Assert.False(Swings(other, 2f, 2.2f));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, prefab, troll, other, victim }) Object.Destroy(gameObject);
                ZNetScene.instance = scene;
            }
        }
    }
}
