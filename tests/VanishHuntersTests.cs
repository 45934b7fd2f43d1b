/*
 * Checks Vanish.StartHiding against three player-hunting MonsterAIs. It should set
 * m_updateTargetTimer to the hiding time on a hunter within range that targets the hiding player.
 * A hunter out of range keeps its timer, and so does one targeting another player, even if it is
 * close. A fresh ZDOMan, ZRoutedRpc and ZNetScene back the ZNetView objects, and the previous
 * global instances are put back in finally.
 */
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class VanishHuntersTests
    {
        [Fact]
        public void HuntersNearAVanishedPlayerHoldTheirTargetSearchForTheHidingTime()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, ZRoutedRpc routes) = (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance);
            GameObject world = new GameObject("VanishWorld");
            GameObject[] made = new GameObject[5];
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                Player player = (made[0] = new GameObject("VanishPlayer", typeof(ZNetView))).AddComponent<Player>();
                Player other = (made[1] = new GameObject("VanishOther", typeof(ZNetView))).AddComponent<Player>();
                // Puts a MonsterAI on the x axis at the given distance from the origin, where the
                // player stands. It is stored in made[index] so finally destroys it.
                MonsterAI Hunter(int index, float distance, bool hunts, Character target)
                {
                    GameObject body = made[index] = new GameObject("VanishHunter", typeof(ZNetView));
                    body.transform.position = new Vector3(distance, 0f, 0f);
                    MonsterAI ai = body.AddComponent<MonsterAI>();
                    (ai.m_huntPlayer, ai.m_targetCreature) = (hunts, target);
                    return ai;
                }
                // With a range of 10, near at 8 m qualifies and far at 30 m does not. Busy, at 5
                // m, targets the other player.
                MonsterAI near = Hunter(2, 8f, true, player), far = Hunter(3, 30f, true, null), busy = Hunter(4, 5f, true, other);
                Vanish.StartHiding(player, 6f, 10f);
                Assert.Equal((6f, 0f, 0f), (near.m_updateTargetTimer, far.m_updateTargetTimer, busy.m_updateTargetTimer));
                // A wilder hiding, 40 m wide for 9 s, reaches the far hunter too.
                Vanish.StartHiding(player, 9f, 40f);
                // Range 40 now covers far at 30 m, and near's timer is overwritten from 6 to 9.
                // Busy still keeps 0.
                Assert.Equal((9f, 9f, 0f), (near.m_updateTargetTimer, far.m_updateTargetTimer, busy.m_updateTargetTimer));
            }
            finally
            {
                // The Unity null check skips slots never filled if setup stopped part way.
                foreach (GameObject gone in made) if (gone) Object.Destroy(gone);
                Object.Destroy(world);
                (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance) = (scene, objects, routes);
            }
        }
    }
}
