/*
 * Builds a small Meadows world with one local player under a boar-lure status effect and a spawner
 * whose two creatures both have zero spawn chance. It steps frames, then checks three things: only
 * the lured boar appears, it has the lure's minimum level, and the spawn list's chances are still
 * zero. Before setup it saves the ZNet, ZDOMan, ZoneSystem, WorldGenerator, local player and
 * ObjectDB singletons and the ZDOMan session ID. The finally block puts them all back, so the fake
 * world does not outlast the test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>PheromoneSpawns and PheromoneSpawnLevel: a lure raises its creature's spawns, and what it brings rolls the lure's level.</summary>
    public class PheromoneSpawnsTests
    {
        [Fact]
        public void AttractingPheromonesRaiseTheirCreaturesSpawnsForOneUpdate()
        {
            // The plugin property is read and discarded, so it is evaluated before any of the fake
            // world exists.
            _ = StartedPlugin.Plugin;
            (long session, ZNet net, ZDOMan objects, ZoneSystem zones, WorldGenerator generator, Player local, ObjectDB db) = (ZDOMan.GetSessionID(), ZNet.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance, Player.m_localPlayer, ObjectDB.instance);
            // hero and spawner start as null, so the finally block's Unity truth check skips them
            // if setup fails before they are made.
            GameObject world = new GameObject("LureWorld"), prefabs = new GameObject("LurePrefabs"), hero = null, spawner = null;
            // The creature templates sit under this inactive root, so they are never active in the
            // hierarchy, and the spawned-character filter below leaves them out.
            prefabs.SetActive(false);
            try
            {
                // A fresh ZNet with a fixed net time of 3600 seconds gives the spawner a fixed
                // clock.
                ZNet.instance = world.AddComponent<ZNet>();
                ZNet.instance.SetNetTime(3600.0);
                // The new manager is not kept in a variable; the finally block restores both
                // ZDOMan.instance and the s_sessionID field afterwards.
                new ZDOMan(64);
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.Meadows };
                // Each template gets a ZNetView and a Character whose m_name matches the prefab
                // name, so spawned clones can be found by that name.
                GameObject Creature(string name)
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<ZNetView>();
                    prefab.AddComponent<Character>().m_name = name;
                    return prefab;
                }
                GameObject boar = Creature("LureBoar"), deer = Creature("LureDeer");
                // The lure targets the boar prefab, overrides its spawn chance to 100 and sets a
                // minimum level of 3; the assertions below depend on exactly these values.
                SE_Stats lure = ScriptableObject.CreateInstance<SE_Stats>();
                (lure.name, lure.m_pheromoneTarget, lure.m_pheromoneSpawnChanceOverride, lure.m_pheromoneSpawnMinLevel) = ("Potion_BoarLure", boar, 100f, 3);
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(lure);
                hero = new GameObject("LureHero", typeof(ZNetView));
                Player.m_localPlayer = hero.AddComponent<Player>();
                // The lure has to be active on the local player before any spawner update runs.
                Player.m_localPlayer.GetSEMan().AddStatusEffect(lure);
                spawner = new GameObject("LureSpawner", typeof(ZNetView));
                // The SpawnSystem is given the same SpawnSystemList, so the final assertion reads
                // the very entries the spawner used.
                List<SpawnSystem.SpawnData> list = spawner.AddComponent<SpawnSystemList>().m_spawners;
                spawner.AddComponent<SpawnSystem>().m_spawnLists.Add(spawner.GetComponent<SpawnSystemList>());
                // Two creatures that never spawn on their own.
                list.AddRange(new[]
                {
                    new SpawnSystem.SpawnData { m_name = "LureBoar", m_prefab = boar, m_spawnChance = 0f },
                    new SpawnSystem.SpawnData { m_name = "LureDeer", m_prefab = deer, m_spawnChance = 0f },
                });
                // Eleven seconds of frames give the spawner its update.
                Frames.Step(11f);
                // The lured boar comes; the deer does not, and the list keeps its chances.
                Character[] spawned = Character.GetAllCharacters().Where(character => character.m_name.StartsWith("Lure") && character.gameObject.activeInHierarchy).ToArray();
                // Both templates also carry Lure names, but only the active boar clone passes the
                // filter.
                Assert.Equal(new[] { "LureBoar" }, spawned.Select(character => character.m_name));
                // Brought by the lure, it rolls at least the lure's level.
                Assert.Equal(3, spawned[0].GetLevel());
                // Both chances still read 0, so the lure's override of 100 was not left written
                // into the list.
                Assert.Equal(new[] { 0f, 0f }, list.Select(entry => entry.m_spawnChance));
            }
            finally
            {
                // ToList takes a snapshot of the matching characters before the loop releases
                // their ZDO extra data and destroys them.
                foreach (Character each in Character.GetAllCharacters().Where(character => character.m_name.StartsWith("Lure")).ToList())
                {
                    if (each.m_nview?.GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(each.gameObject);
                }
                foreach (GameObject each in new[] { world, prefabs, hero, spawner }) if (each) Object.Destroy(each);
                // The session ID field is reset through HarmonyLib's Traverse to the value read
                // before setup.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (ZNet.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance, Player.m_localPlayer, ObjectDB.instance) = (net, objects, zones, generator, local, db);
            }
        }
    }
}
