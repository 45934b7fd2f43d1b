/*
 * Checks the three distance bands of MonsterAI.Follow for a tamed skeleton. Within 5 m of the
 * player it stands still, at 10 m it walks toward the player, and at 20 m it runs. Follow places
 * the player on the z axis, seeds a sideways move direction, runs one follow step of 0.02 s, and
 * returns the resulting direction and running flag.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonFollowDistanceTests
    {
        [Fact]
        public void ARaisedSkeletonWaitsNearItsPlayerWalksAfterAndRunsFromFarAway()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("FollowWorld"), me = new GameObject("FollowPlayer"), skeleton = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Player player = me.AddComponent<Player>();
                skeleton = new GameObject("Skeleton_Friendly", typeof(ZNetView));
                skeleton.AddComponent<CapsuleCollider>().radius = 0.5f;
                Character character = skeleton.AddComponent<Character>();
                character.m_tamed = true;
                MonsterAI ai = skeleton.AddComponent<MonsterAI>();
                (Vector3, bool) Follow(float distance)
                {
                    me.transform.position = new Vector3(0f, 0f, distance);
                    // The sideways seed means a zero result can only come from the AI stopping the
                    // skeleton.
                    character.m_moveDir = new Vector3(1f, 0f, 0f);
                    ai.Follow(me, 0.02f);
                    return (character.m_moveDir, character.m_running);
                }
                // Within five metres of the player it stands still.
                Assert.Equal(Vector3.zero, Follow(4f).Item1);
                (Vector3 walk, bool walkRun) = Follow(10f);
                Assert.True(walk.z > 0f);
                Assert.False(walkRun);
                // At 20 m the running flag is set.
                Assert.True(Follow(20f).Item2);
            }
            finally
            {
                // Each object is checked before destroying, since the skeleton may not have been
                // made.
                foreach (GameObject gameObject in new[] { world, me, skeleton }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
