/*
 * Checks that the spawn system places an ordinary creature at the configured maximum distance and
 * spawns no entry that needs the defeated_bonemass key, all without changing the spawn list's own
 * data. The test puts in its own ZNet, ZDOMan, WorldGenerator and local player, builds a spawner
 * with two entries and steps frames for about 11 s. Spawned characters and the objects it made are
 * destroyed afterwards, and the globals, including ZDOMan's session id, are restored.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class OrdinaryCreatureSpawnsTests
    {
        [Fact]
        public void OrdinaryCreaturesSpawnFartherAndEarlyBiomeBossCreaturesNotAtAll()
        {
            _ = StartedPlugin.Plugin;
            (long session, ZNet net, ZDOMan objects, ZoneSystem zones, WorldGenerator generator, Player local) = (ZDOMan.GetSessionID(), ZNet.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance, Player.m_localPlayer);
            GameObject world = new GameObject("SpawnWorld"), prefabs = new GameObject("SpawnPrefabs"), hero = null, spawner = null;
            // The inactive holder keeps the creature prefabs from waking as live characters, so
            // only spawned copies are counted.
            prefabs.SetActive(false);
            try
            {
                ZNet.instance = world.AddComponent<ZNet>();
                ZNet.instance.SetNetTime(3600.0);
                new ZDOMan(64);
                // The WorldGenerator's biome field is set to Meadows.
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.Meadows };
                hero = new GameObject("SpawnHero", typeof(ZNetView));
                Player.m_localPlayer = hero.AddComponent<Player>();
                // Builds an inactive creature prefab with a Character named after it and a
                // MonsterAI.
                GameObject Creature(string name)
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<Character>().m_name = name;
                    prefab.AddComponent<MonsterAI>();
                    return prefab;
                }
                spawner = new GameObject("Spawner", typeof(ZNetView));
                // The SpawnSystem is given the SpawnSystemList it reads, and the test keeps that
                // list's entries to check them afterwards.
                List<SpawnSystem.SpawnData> list = spawner.AddComponent<SpawnSystemList>().m_spawners;
                spawner.AddComponent<SpawnSystem>().m_spawnLists.Add(spawner.GetComponent<SpawnSystemList>());
                // The boar has no requirement; the troll needs the global key defeated_bonemass,
                // which this test never sets.
                list.AddRange(new[]
                {
                    new SpawnSystem.SpawnData { m_name = "SpawnBoar", m_prefab = Creature("SpawnBoar") },
                    new SpawnSystem.SpawnData { m_name = "SpawnTroll", m_prefab = Creature("SpawnTroll"), m_requiredGlobalKey = "defeated_bonemass" },
                });
                // The zone's spawner checks its lists every few seconds.
                Frames.Step(11f);
                // Only active characters whose names start with "Spawn" count, which leaves out
                // the inactive prefabs.
                Character[] spawned = Character.GetAllCharacters().Where(character => character.m_name.StartsWith("Spawn") && character.gameObject.activeInHierarchy).ToArray();
                Assert.Equal(new[] { "SpawnBoar" }, spawned.Select(character => character.m_name));
                // The player stands at the origin, so a z equal to CreatureSpawnMaximum to one
                // decimal means the boar spawned that far away.
                Assert.Equal(Plugin.CreatureSpawnMaximum.Value, spawned[0].transform.position.z, 1);
                // The list itself keeps its entries as they were.
                Assert.Equal((0f, true), (list[0].m_spawnRadiusMax, list[1].m_enabled));
            }
            finally
            {
                // ToList copies the matches first, so destroying objects does not disturb the
                // sequence being walked.
                foreach (Character each in Character.GetAllCharacters().Where(character => character.m_name.StartsWith("Spawn")).ToList()) Object.Destroy(each.gameObject);
                foreach (GameObject each in new[] { world, prefabs, hero, spawner }) if (each) Object.Destroy(each);
                // The session id saved at the start is written back by reflection, since the test
                // built a new ZDOMan.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (ZNet.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance, Player.m_localPlayer) = (net, objects, zones, generator, local);
            }
        }
    }
}
