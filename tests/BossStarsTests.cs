/*
 * Summons bosses from an offering bowl with no spawn delay and reads the star level each one
 * spawns with, for a local player whose Eikthyr kills are stored on the player's ZDO. With no
 * kills published, Eikthyr arrives at level 5. After 25 registered kills, twelve summons all land
 * between 5 and 9 and are not all the same, and an ordinary creature from the altar spawns at
 * level 1. The test builds its own networking, scene and game objects and restores the globals it
 * saved.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BossStarsTests
    {
        [Fact]
        public void ASummonedBossGetsStarsFromTheSummonersBossKills()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZRoutedRpc routes, Game game, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("StarsWorld"), prefabs = new GameObject("StarsPrefabs"), hero = null, altar = null;
            world.SetActive(false);
            prefabs.SetActive(false);
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                ZNetScene scene = world.AddComponent<ZNetScene>();
                Game running = world.AddComponent<Game>();
                foreach (string name in new[] { "Eikthyr", "StarsBoar" })
                {
                    Character prefab = WakingScene.Prefab<ZNetView>(prefabs, name).gameObject.AddComponent<Character>();
                    (prefab.m_name, prefab.m_boss) = ("$enemy_" + name.ToLower(), name == "Eikthyr");
                    scene.m_prefabs.Add(prefab.gameObject);
                }
                world.SetActive(true);
                hero = new GameObject("StarsHero", typeof(ZNetView));
                Player player = Player.m_localPlayer = hero.AddComponent<Player>();
                altar = new GameObject("StarsAltar", typeof(ZNetView));
                OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
                bowl.m_spawnBossDelay = 0f;
                int Summon(string boss)
                {
                    // Spawns through the same RPC the altar uses, waits a frame, reads the single
                    // clone's level and destroys it so the next search finds only one.
                    bowl.m_bossPrefab = scene.GetPrefab(boss);
                    altar.GetComponent<ZNetView>().InvokeRPC("RPC_SpawnBoss", altar.transform.position);
                    Frames.Step();
                    Character spawned = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(character => character.name == boss + "(Clone)");
                    int level = spawned.GetLevel();
                    Object.Destroy(spawned.gameObject);
                    return level;
                }
                // The player's kills are published on spawning: with none, Eikthyr comes with exactly four stars.
                player.OnSpawned(false);
                Assert.Equal(5, Summon("Eikthyr"));
                // 25 kills, one at a time: stars from 4 to 8 around a midpoint of 6.
                for (int kill = 0; kill < 25; kill++)
                    running.RPC_RegisterKill(0L, "$enemy_eikthyr", 1, 0, 1, false);
                // The count is stored under the prefab name Eikthyr, although the kills were
                // registered as "$enemy_eikthyr".
                Assert.Equal(25, hero.GetComponent<ZNetView>().GetZDO().GetInt(BossStars.KillsKey + "Eikthyr"));
                int[] levels = Enumerable.Range(0, 12).Select(_ => Summon("Eikthyr")).ToArray();
                Assert.All(levels, level => Assert.InRange(level, 5, 9));
                // Levels are random, so the check only requires more than one distinct value
                // across twelve summons; on failure the message lists them all.
                Assert.True(levels.Distinct().Count() > 1, string.Join(",", levels));
                // An ordinary creature from the altar keeps StarLevelSystem's own roll.
                Assert.Equal(1, Summon("StarsBoar"));
            }
            finally
            {
                // hero and altar stay null if setup fails before they are made, so the check skips
                // them.
                foreach (GameObject gameObject in new[] { hero, altar, world, prefabs }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Game.instance, Player.m_localPlayer) = (net, scenes, objects, routes, game, local);
            }
        }
    }
}
