/*
 * Checks how bounty targets and adds combine with StarLevelSystem's level rolls in a swamp world.
 * Each creature is made with a ZNetView and a Character, and bounty creatures also get an
 * initialized BountyTarget. The test then reads each creature's level and its cached base health
 * modifier. The biome setting, cache entries and singletons are removed or restored afterwards.
 */
using System.Collections.Generic;
using EpicLoot.Adventure;
using StarLevelSystem.modules.LevelSystem;
using UnityEngine;
using Xunit;
using BiomeSetting = StarLevelSystem.common.DataObjects.BiomeSpecificSetting;
using Attribute = StarLevelSystem.common.DataObjects.CreatureBaseAttribute;
using Cache = StarLevelSystem.Data.CompositeLazyCache;

namespace EpicLootProgressionFix.Tests
{
    public class BountyTargetStrengthTests
    {
        [Fact]
        public void BountyTargetsGainABiomeRollAndKeepTheirBountyHealthWithStarLevels()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, WorldGenerator generator) = (ZDOMan.instance, WorldGenerator.instance);
            // Every body is kept so that its cache entry can be removed and the body destroyed in
            // cleanup.
            List<GameObject> bodies = new List<GameObject>();
            try
            {
                new ZDOMan(64);
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.Swamp };
                // Swamp creatures always roll two more levels: level 3.
                LevelSelection.BiomeSettings[Heightmap.Biome.Swamp] = new BiomeSetting { CustomCreatureLevelUpChance = new SortedDictionary<int, float> { [1] = 100f, [2] = 100f } };
                BountyInfo bounty = new BountyInfo { ID = "StrengthHunt", Biome = Heightmap.Biome.Swamp, TargetName = "Troll" };
                Character Creature(bool? isAdd)
                {
                    GameObject body = new GameObject("StrengthTroll", typeof(ZNetView));
                    bodies.Add(body);
                    Character troll = body.AddComponent<Character>();
                    // A null isAdd leaves the creature without a BountyTarget; false makes it the
                    // main target and true makes it an add.
                    if (isAdd is bool add) body.AddComponent<BountyTarget>().Initialize(bounty, "Troll", add);
                    return troll;
                }
                // Reads the base health modifier from StarLevelSystem's per-creature cache.
                float BaseHealth(Character troll) => Cache.GetAndSetLocalCache(troll).CreatureBaseValueModifiers[Attribute.BaseHealth];
                // The target: adventure level 2 plus the biome's roll of 3 gives 4; EpicLoot's health
                // modifier 2 grows by one for each level above the first: 2 + 1 × 3 = 5.
                Character target = Creature(false);
                Assert.Equal((4, 5f), (target.GetLevel(), BaseHealth(target)));
                // An add: level 1 plus the roll gives 3, with EpicLoot's modifier of 1 unchanged.
                Character add = Creature(true);
                Assert.Equal((3, 1f), (add.GetLevel(), BaseHealth(add)));
                // A creature without a bounty keeps StarLevelSystem's own roll and health.
                Character plain = Creature(null);
                // The plain creature gets the same numbers as the add: level 3 from the roll
                // alone, with modifier 1.
                Assert.Equal((3, 1f), (plain.GetLevel(), BaseHealth(plain)));
            }
            finally
            {
                // Static biome settings outlive the test, so the swamp entry is removed.
                LevelSelection.BiomeSettings.Remove(Heightmap.Biome.Swamp);
                foreach (GameObject body in bodies)
                {
                    // The cache is keyed by Character, so each entry is removed before its body is
                    // destroyed.
                    Cache.Entries.Remove(body.GetComponent<Character>());
                    Object.Destroy(body);
                }
                (ZDOMan.instance, WorldGenerator.instance) = (objects, generator);
            }
        }
    }
}
