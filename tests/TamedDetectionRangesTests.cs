/*
 * Checks how far a MonsterAI detects a foe, depending on whether its character is tamed and on its
 * prefab name. A player stands at (5000, 0, 5000) and a Dverger-faction foe stands 35 m further
 * along z. Sense builds a new Humanoid with a Tameable and a MonsterAI on the player's spot, using
 * view range 10 and alert range 100. It makes the creature follow the player and runs one
 * UpdateTarget. It then reports whether the foe became the target and whether it was heard or
 * seen. The network singletons are restored at the end.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedDetectionRangesTests
    {
        [Fact]
        public void ATamedAnimalSensesFarTargetsButIsAlertedOnlyNearWhileAFollowerKeepsItsOwnAlertRange()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject hero = null, foe = null, wolf = null;
            try
            {
                new ZDOMan(64);
                hero = new GameObject("DetectionHero", typeof(ZNetView));
                hero.AddComponent<ZNet>();
                hero.AddComponent<ZNetScene>();
                hero.AddComponent<Player>().m_playerID = 31L;
                hero.transform.position = new Vector3(5000f, 0f, 5000f);
                foe = new GameObject("DetectionDverger", typeof(ZNetView));
                Character target = foe.AddComponent<Character>();
                (target.m_faction, foe.transform.position) = (Character.Faction.Dverger, new Vector3(5000f, 0f, 5035f));
                (bool, bool) Sense(string prefab, bool tamed)
                {
                    // Each call destroys the previous creature first, so only one exists at a time
                    // and the finally block frees the last one.
                    if (wolf) Object.Destroy(wolf);
                    wolf = new GameObject(prefab, typeof(ZNetView));
                    wolf.transform.position = hero.transform.position;
                    Humanoid animal = wolf.AddComponent<Humanoid>();
                    animal.m_tamed = tamed;
                    wolf.AddComponent<Tameable>();
                    MonsterAI ai = wolf.AddComponent<MonsterAI>();
                    (ai.m_viewRange, ai.m_alertRange) = (10f, 100f);
                    ai.SetFollowTarget(hero);
                    ai.UpdateTarget(animal, 0.1f, out bool canHear, out bool canSee);
                    // The first flag compares against this exact Dverger Character, so a target
                    // set to any other creature reads as false.
                    return (ai.GetTargetCreature() == target, canHear || canSee);
                }
                // A foe 35 m off: a wild wolf keeps its own 10 m sight; a tamed one sees 50 m but is alerted only within 30 m.
                Assert.Equal((false, false), Sense("DetectionWolf", false));
                // (true, false) means the foe is targeted even though neither canHear nor canSee
                // was set.
                Assert.Equal((true, false), Sense("DetectionWolf", true));
                // A spirit wolf following its summoner keeps its own alert range.
                Assert.Equal((true, true), Sense("Wolf_spiritcaller", true));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { hero, foe, wolf }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
