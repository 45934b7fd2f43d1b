/*
 * Checks that while the host sleeps, an enemy's hit on the sleeping player does no damage, and
 * that the same hit hurts while awake. The test builds a host with ZNet, EnvMan and Game, sets the
 * day fraction to 0.9, and puts the local player in bed. Game.UpdateSleeping then starts the
 * sleep, and SleepEnemyPause.Active must be on when the second hit is made. All four statics are
 * saved and restored, and the host is shut down in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SleepEnemyPauseTests
    {
        [Fact]
        public void WhileTheHostSleepsEnemyBlowsLandOnNoOne()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, EnvMan env, Game game, Player local) = (ZNet.instance, EnvMan.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("SleepWorld"), me = new GameObject("SleepPlayer"), wolf = new GameObject("SleepWolf");
            // Starts as null so the finally block can tell whether a ZNet was ever created.
            ZNet host = null;
            try
            {
                // The three components are added while the object is inactive and then activated
                // together, so their Awake calls run only once all three exist.
                world.SetActive(false);
                host = world.AddComponent<ZNet>();
                EnvMan weather = world.AddComponent<EnvMan>();
                Game session = world.AddComponent<Game>();
                world.SetActive(true);
                (weather.m_smoothDayFraction, host.m_netTime) = (0.9f, 1000.0);
                Player player = me.AddComponent<Player>();
                (player.m_health, player.m_inBed, Player.m_localPlayer) = (100f, true, player);
                Character enemy = wolf.AddComponent<Character>();
                enemy.m_faction = Character.Faction.AnimalsVeg;
                wolf.AddComponent<MonsterAI>();
                // Sends a 10 slash hit from the wolf and returns the health lost, so the result is
                // 0 when the hit does nothing.
                float Bite()
                {
                    float before = player.GetHealth();
                    HitData hit = new HitData { m_damage = { m_slash = 10f } };
                    hit.SetAttacker(enemy);
                    player.Damage(hit);
                    return before - player.GetHealth();
                }
                // Awake, the wolf's bite hurts.
                Assert.True(Bite() > 0f);
                // Once the host lies down at night and the sleep starts, its bites land on no one.
                session.UpdateSleeping();
                Assert.True(SleepEnemyPause.Active);
                Assert.Equal(0f, Bite());
            }
            finally
            {
                // Unity's bool check on the component skips the shutdown when no host was made or
                // it has already been destroyed.
                if (host) host.Shutdown();
                foreach (GameObject gameObject in new[] { world, me, wolf }) Object.Destroy(gameObject);
                (ZNet.instance, EnvMan.instance, Game.instance, Player.m_localPlayer) = (net, env, game, local);
            }
        }
    }
}
