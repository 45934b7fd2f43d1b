/*
 * Checks that a Lucky Loot effect of 1 on the local player doubles an ordinary creature's
 * generated coin drop from 1 to 2 but leaves a boss's drop at 1. Each live creature has a
 * same-named prefab with the same boss flag, registered in a ZNetScene that wakes only after its
 * list is filled. The global scene and local player are restored at the end.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BossLuckyLootTests
    {
        [Fact]
        public void LuckyLootMultipliesACreaturesDropsButNotABosss()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, Player local) = (ZNetScene.instance, Player.m_localPlayer);
            GameObject prefabs = new GameObject("LuckyPrefabs"), world = new GameObject("LuckyWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            GameObject boss = new GameObject("LuckyBoss"), creature = new GameObject("LuckyBoar"), coins = new GameObject("LuckyCoins");
            Player player = new GameObject("LuckyPlayer").AddComponent<Player>();
            try
            {
                ZNetScene prefabList = world.AddComponent<ZNetScene>();
                foreach (GameObject live in new[] { boss, creature })
                {
                    GameObject prefab = new GameObject(live.name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<Character>().m_boss = live == boss;
                    live.AddComponent<Character>().m_boss = live == boss;
                    // With the level multiplier off, the boss's expected count of 1 depends only
                    // on Lucky Loot.
                    live.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = coins, m_levelMultiplier = false });
                    prefabList.m_prefabs.Add(prefab);
                }
                world.SetActive(true);
                Player.m_localPlayer = player;
                // Lucky Loot of 1 doubles a drop.
                EquipmentEffectCache.Store(player, MagicEffectType.LuckyLoot, 1f);
                // GenerateDropList returns pairs of item and count, so [0].Value is the coin
                // count.
                Assert.Equal(2, creature.GetComponent<CharacterDrop>().GenerateDropList()[0].Value);
                Assert.Equal(1, boss.GetComponent<CharacterDrop>().GenerateDropList()[0].Value);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { boss, creature, coins, player.gameObject, world, prefabs }) Object.Destroy(gameObject);
                (ZNetScene.instance, Player.m_localPlayer) = (scene, local);
            }
        }
    }
}
