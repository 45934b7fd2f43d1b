/*
 * Checks that Lucky Loot's drop multiplication leaves a boss's drops unchanged: MultiplyDropList
 * with a factor of 3 turns a stack of 2 coins into 6 for an ordinary creature but leaves it at 2
 * for a boss. Each live creature has a same-named prefab with the same boss flag registered in a
 * ZNetScene, so the boss check agrees whether it reads the live object or its prefab.
 */
using System.Collections.Generic;
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BossDropMultiplicationTests
    {
        [Fact]
        public void LuckyLootLeavesBossDropsAsTheyAre()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scene = ZNetScene.instance;
            GameObject prefabs = new GameObject("BossDropPrefabs"), world = new GameObject("BossDropWorld");
            // Inactive parents keep the prefabs from waking and delay the ZNetScene's wake until
            // its prefab list is filled.
            prefabs.SetActive(false);
            world.SetActive(false);
            GameObject boss = new GameObject("BossDropTroll"), creature = new GameObject("BossDropBoar"), coins = new GameObject("BossDropCoins");
            try
            {
                ZNetScene prefabList = world.AddComponent<ZNetScene>();
                foreach (GameObject live in new[] { boss, creature })
                {
                    GameObject prefab = new GameObject(live.name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<Character>().m_boss = live == boss;
                    live.AddComponent<Character>().m_boss = live == boss;
                    live.AddComponent<CharacterDrop>();
                    prefabList.m_prefabs.Add(prefab);
                }
                world.SetActive(true);
                List<KeyValuePair<GameObject, int>> Multiply(GameObject dead)
                {
                    // A fresh list is built on each call, so the creature case does not start from
                    // the boss's result.
                    List<KeyValuePair<GameObject, int>> drops = new() { new(coins, 2) };
                    LuckyLoot.MultiplyDropList(dead.GetComponent<CharacterDrop>(), drops, 3);
                    return drops;
                }
                Assert.Equal(2, Multiply(boss)[0].Value);
                Assert.Equal(6, Multiply(creature)[0].Value);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { boss, creature, coins, world, prefabs }) Object.Destroy(gameObject);
                ZNetScene.instance = scene;
            }
        }
    }
}
