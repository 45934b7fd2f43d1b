/*
 * Checks that a creature spawner whose own trigger distance is 10 wakes for a player standing just
 * inside SimulationPresets.LocalRadius at ground height, but not at a height of 5000. The test
 * swaps in fresh ZNet, ZDOMan, ZoneSystem and WorldGenerator singletons and restores the saved
 * ones in the finally block. A local helper builds a spawner, places the player, runs one spawner
 * update and returns how many creature clones appeared, destroying them so the next call starts
 * from zero.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class EncounterSpawnRangeTests
    {
        [Fact]
        public void SpawnerWakesForAPlayerWithinTheSharedRadiusBelowTheHeightLimit()
        {
            // The plugin is touched before any game object is built; the value itself is
            // discarded.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZoneSystem zones, WorldGenerator generator) = (ZNet.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance);
            GameObject world = new GameObject("EncounterWorld"), prefabs = new GameObject("EncounterPrefabs");
            prefabs.SetActive(false);
            GameObject creature = new GameObject("EncounterDraugr");
            creature.transform.SetParent(prefabs.transform);
            Player player = new GameObject("EncounterPlayer").AddComponent<Player>();
            try
            {
                // These replace the singletons captured just above, which is why the finally block
                // must put the saved ones back.
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZoneSystem>();
                WorldGenerator.instance = new WorldGenerator();
                // The assertion that follows keeps the player beyond the spawner's own 10 units,
                // so a spawn can only come from the shared radius and not from m_triggerDistance.
                float distance = SimulationPresets.LocalRadius - 1f;
                Assert.True(distance > 10f);
                // The player is put at the same height as the spawner, offset only along x, so the
                // gap is exactly distance; e.g. Spawned(30f) puts both at y = 30.
                int Spawned(float height)
                {
                    GameObject spawnerObject = new GameObject("EncounterSpawner");
                    spawnerObject.transform.position = new Vector3(0f, height, 0f);
                    spawnerObject.AddComponent<ZNetView>();
                    CreatureSpawner spawner = spawnerObject.AddComponent<CreatureSpawner>();
                    (spawner.m_creaturePrefab, spawner.m_triggerDistance) = (creature, 10f);
                    player.transform.position = new Vector3(distance, height, 0f);
                    spawner.UpdateSpawner();
                    Object.Destroy(spawnerObject);
                    // Counting only the "(Clone)" name leaves out the template EncounterDraugr
                    // under the prefab holder.
                    GameObject[] spawned = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "EncounterDraugr(Clone)").Select(t => t.gameObject).ToArray();
                    foreach (GameObject gameObject in spawned) Object.Destroy(gameObject);
                    return spawned.Length;
                }
                // At height 30 the player is LocalRadius - 1 away, inside the shared radius, so
                // exactly one creature appears.
                Assert.Equal(1, Spawned(30f));
                // High above the world (a dungeon), the spawner keeps its own range.
                Assert.Equal(0, Spawned(5000f));
            }
            finally
            {
                // Destroying the prefab holder also takes the template creature parented to it.
                foreach (GameObject gameObject in new[] { player.gameObject, world, prefabs }) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance) = (net, objects, zones, generator);
            }
        }
    }
}
