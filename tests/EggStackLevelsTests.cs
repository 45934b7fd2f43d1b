/*
 * Checks how egg items and hatchlings take their level, by calling the SetChildLevel methods of
 * StarLevelSystem directly. A level-3 mother with a Procreation sets up a creature egg, and then
 * again after the offspring minimum is raised to 4. A hen egg is set up from the same parent. A
 * hatchling that grows from the creature egg has its level read back from the StarLevelSystem
 * cache.
 */
using UnityEngine;
using Xunit;
using LazyCache = global::StarLevelSystem.Data.CompositeLazyCache;
using SetChildLevel = global::StarLevelSystem.modules.LevelSystem.LevelPatches.SetChildLevel;

namespace EpicLootProgressionFix.Tests
{
    public class EggStackLevelsTests
    {
        [Fact]
        public void EggsCarryTheirParentsLevelExceptHenEggs()
        {
            _ = StartedPlugin.Plugin;
            // The hen egg and the creature egg differ only in their object names, so the name is
            // what sets the hen egg apart.
            GameObject parent = new GameObject("Asksvin"), hen = new GameObject("ChickenEgg"), egg = new GameObject("AsksvinEgg"), hatched = new GameObject("AsksvinHatchling");
            try
            {
                Character mother = parent.AddComponent<Character>();
                mother.m_level = 3;
                Procreation procreation = parent.AddComponent<Procreation>();
                // Procreation is linked to the mother by hand, so it can read her level of 3.
                procreation.m_character = mother;
                ItemDrop henEgg = hen.AddComponent<ItemDrop>(), creatureEgg = egg.AddComponent<ItemDrop>();
                // A creature egg takes its parent's level, or the offspring minimum when that is higher.
                SetChildLevel.SetupEggItem(creatureEgg, procreation);
                // With no offspring minimum, the egg takes the mother's level of 3.
                Assert.Equal(3, creatureEgg.m_itemData.m_quality);
                procreation.m_minOffspringLevel = 4;
                // A minimum of 4 is above the mother's 3, so the higher value wins.
                SetChildLevel.SetupEggItem(creatureEgg, procreation);
                Assert.Equal(4, creatureEgg.m_itemData.m_quality);
                // Hen eggs always stack as quality 1.
                SetChildLevel.SetupEggItem(henEgg, procreation);
                // The same level-3 parent still gives the hen egg quality 1.
                Assert.Equal(1, henEgg.m_itemData.m_quality);
                // The hatchling's level is stored from the egg's quality.
                Character child = hatched.AddComponent<Character>();
                // The EggGrow is added to the same object as the quality-4 creature egg, so the
                // hatchling is expected to get level 4.
                SetChildLevel.ControlEggSpawnLevelInheritance(child, egg.AddComponent<EggGrow>());
                Assert.Equal(4, LazyCache.GetCacheEntry(child).Level);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { parent, hen, egg, hatched }) Object.Destroy(gameObject);
            }
        }
    }
}
