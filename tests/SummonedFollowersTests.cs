/*
 * Checks MonsterAI.FindEnemy for a tamed wolf following a player at the origin. The wolf keeps its
 * current target, a troll 20 m away, over a nearer greyling at 5 m. Once the troll has moved
 * beyond the leash distance from the leader, the wolf picks the nearest foe instead. Body places a
 * Dverger-faction character at a given z on a networked object. The ZNet, ZNetScene and ZDOMan
 * singletons are saved first and restored in the finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonedFollowersTests
    {
        [Fact]
        public void ATameKeepsItsTargetWhileItStaysNearTheLeaderAndLooksAgainOtherwise()
        {
            // Reading the plugin forces it to start, so the FindEnemy patch is active.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("FollowersWorld"), me = null, wolf = null, greyling = null, troll = null;
            try
            {
                // The new ZDOMan becomes the current instance; the finally block puts the saved
                // one back.
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                me = new GameObject("FollowersPlayer", typeof(ZNetView));
                me.AddComponent<Player>();
                Character Body(string name, float z)
                {
                    GameObject body = new GameObject(name, typeof(ZNetView));
                    body.transform.position = new Vector3(0f, 0f, z);
                    Character character = body.AddComponent<Character>();
                    // Both candidates share one faction, so only distance and the current target
                    // tell them apart.
                    character.m_faction = Character.Faction.Dverger;
                    return character;
                }
                (greyling, troll) = (Body("FollowersGreyling", 5f).gameObject, Body("FollowersTroll", 20f).gameObject);
                wolf = new GameObject("FollowersWolf", typeof(ZNetView));
                wolf.AddComponent<Character>().m_tamed = true;
                MonsterAI ai = wolf.AddComponent<MonsterAI>();
                ai.SetFollowTarget(me);
                // The current target is set directly, as if the wolf were already fighting the
                // troll.
                ai.m_targetCreature = troll.GetComponent<Character>();
                // The wolf stays on the troll it fights instead of turning to the nearer greyling.
                Assert.Same(troll.GetComponent<Character>(), ai.FindEnemy());
                // A troll that led it more than 80 m from its leader is let go.
                troll.transform.position = new Vector3(0f, 0f, 90f);
                Assert.Same(greyling.GetComponent<Character>(), ai.FindEnemy());
            }
            finally
            {
                // Unity's bool test skips objects that were never created or are already
                // destroyed.
                foreach (GameObject gameObject in new[] { world, me, wolf, greyling, troll }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
