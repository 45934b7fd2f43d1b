/*
 * Checks that a tame following the local player walks faster by the leader's speed modifier, while
 * a tame with no follow target keeps its base speed. A Haste status effect with a 0.2 speed
 * modifier goes on the player, and one frame step lets the player publish its pace. The Walk
 * helper gives each wolf a Character and a MonsterAI and runs a single 0.02 s walking step. The
 * global singletons are saved first and restored in the finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonMovementTests
    {
        [Fact]
        public void TamesKeepPaceWithTheirHastenedLeader()
        {
            // Reading the plugin forces it to start, so its patches apply to the objects built
            // below.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("PaceWorld"), me = null, tame = null, stray = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                (me, tame, stray) = (new GameObject("PacePlayer", typeof(ZNetView)), new GameObject("Wolf", typeof(ZNetView)), new GameObject("Wolf", typeof(ZNetView)));
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                SE_Stats haste = ScriptableObject.CreateInstance<SE_Stats>();
                (haste.name, haste.m_speedModifier) = ("Haste", 0.2f);
                player.GetSEMan().AddStatusEffect(haste);
                // The player publishes its pace within a frame.
                Frames.Step(0.3f);
                float Walk(GameObject wolf, GameObject leader)
                {
                    Character character = wolf.AddComponent<Character>();
                    // A null leader leaves the wolf following no one, which is the stray case.
                    wolf.AddComponent<MonsterAI>().SetFollowTarget(leader);
                    (character.m_tamed, character.m_speed, character.m_acceleration) = (true, 4f, 50f);
                    character.SetMoveDir(Vector3.forward);
                    character.UpdateWalking(0.02f);
                    return character.GetVelocity().z;
                }
                // The player's tame walks a fifth faster, like its leader; a tame that follows no one doesn't.
                Assert.Equal(4.8f, Walk(tame, me), 3);
                Assert.Equal(4f, Walk(stray, null), 3);
            }
            finally
            {
                // Unity's bool test skips objects that were never created or are already
                // destroyed.
                foreach (GameObject gameObject in new[] { world, me, tame, stray }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (net, scene, objects, local);
            }
        }
    }
}
