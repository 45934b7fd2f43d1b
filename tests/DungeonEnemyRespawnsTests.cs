/*
 * Checks that a creature spawner at height 5000 has its respawn time set to zero, while one at
 * height 30 keeps 20 minutes. Each spawner is built inactive, so its components wake only after
 * the creature prefab is assigned.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DungeonEnemyRespawnsTests
    {
        [Fact]
        public void DungeonSpawnersRespawnAtOnceAndSurfaceSpawnersKeepTheirTimer()
        {
            _ = StartedPlugin.Plugin;
            (long session, ZDOMan objects) = (ZDOMan.GetSessionID(), ZDOMan.instance);
            GameObject prefabs = new GameObject("RespawnPrefabs"), inside = null, outside = null;
            // The prefab holder is inactive, so the draugr under it never wakes.
            prefabs.SetActive(false);
            try
            {
                new ZDOMan(64);
                GameObject draugr = new GameObject("RespawnDraugr");
                draugr.transform.SetParent(prefabs.transform);
                draugr.AddComponent<BaseAI>();
                float Respawn(float height, out GameObject spawner)
                {
                    spawner = new GameObject("Spawner_RespawnDraugr", typeof(ZNetView));
                    spawner.SetActive(false);
                    spawner.transform.position = new Vector3(0f, height, 0f);
                    CreatureSpawner spawns = spawner.AddComponent<CreatureSpawner>();
                    spawns.m_creaturePrefab = draugr;
                    // Activation runs the spawner's Awake now, with its position and prefab
                    // already set.
                    spawner.SetActive(true);
                    return spawns.m_respawnTimeMinuts;
                }
                Assert.Equal(0f, Respawn(5000f, out inside));
                Assert.Equal(20f, Respawn(30f, out outside));
            }
            finally
            {
                foreach (GameObject each in new[] { prefabs, inside, outside }) if (each) Object.Destroy(each);
                // The session id saved at the start is written back into ZDOMan's private static
                // field through Harmony's Traverse.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                ZDOMan.instance = objects;
            }
        }
    }
}
