/*
 * Checks StarLevelSystem's DetermineLevel for creatures spawned by a pheromone lure. A boar with a
 * ZDO is rolled against creature settings with varying maximum levels, first without and then with
 * the lure's name hash stored on its ZDO.
 */
using UnityEngine;
using Xunit;
using static StarLevelSystem.common.DataObjects;
using LevelSelection = global::StarLevelSystem.modules.LevelSystem.LevelSelection;

namespace EpicLootProgressionFix.Tests
{
    public class PheromoneLevelsTests
    {
        [Fact]
        public void PheromoneSpawnedCreaturesRollAtLeastThePotionsLevel()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, ZDOMan objects) = (ObjectDB.instance, ZDOMan.instance);
            new ZDOMan(64);
            GameObject dbObject = new GameObject("LevelLureDB"), body = new GameObject("LevelLureBoar", typeof(ZNetView));
            try
            {
                Character boar = body.AddComponent<Character>();
                SE_Stats lure = ScriptableObject.CreateInstance<SE_Stats>();
                (lure.name, lure.m_pheromoneTarget, lure.m_pheromoneSpawnMinLevel) = ("Potion_BoarLure", body, 3);
                // The lure has a minimum spawn level of 3. Lured rolls with a maximum of 6
                // therefore give 3, and with a maximum of 2 they are capped at 2.
                dbObject.AddComponent<ObjectDB>().m_StatusEffects.Add(lure);
                ZDO zdo = boar.m_nview.GetZDO();
                int Roll(int maxLevel) => LevelSelection.DetermineLevel(boar, zdo, new CreatureSpecificSetting { CreatureMaxLevel = maxLevel }, new BiomeSpecificSetting(), Heightmap.Biome.Meadows, 0, true);

                // Without the lure key on the ZDO, these settings roll level 1.
                Assert.Equal(1, Roll(6));
                // Spawned by the lure: its level is at least the lure's, never above the creature's maximum.
                zdo.Set("epicloot_progression_pheromone_potion".GetStableHashCode(), lure.NameHash());
                Assert.Equal(3, Roll(6));
                Assert.Equal(2, Roll(2));
            }
            finally
            {
                // The boar ZDO's extra data is released before its objects are destroyed.
                ZDOExtraData.Release(body.GetComponent<ZNetView>().GetZDO().m_uid);
                foreach (GameObject gameObject in new[] { dbObject, body }) Object.Destroy(gameObject);
                (ObjectDB.instance, ZDOMan.instance) = (db, objects);
            }
        }
    }
}
