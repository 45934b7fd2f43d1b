using System.Linq;
using DropThat.Drop.CharacterDropSystem.Conditions;
using DropThat.Drop.CharacterDropSystem.Managers;
using DropThat.Drop.CharacterDropSystem.Models;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class IndependentStarDropChancesTests
    {
        [Fact]
        public void LevelRowsRollTheirChancePerStarInsteadOfMultiplyingTheCount()
        {
            _ = StartedPlugin.Plugin;
            (ZoneSystem zones, ZNetScene scene) = (ZoneSystem.instance, ZNetScene.instance);
            GameObject world = new GameObject("StarDropWorld"), troll = new GameObject("StarDropTroll"), hide = new GameObject("StarDropHide");
            try
            {
                // A world with pseudo drops on: the no-pseudo-drops key is not set.
                world.AddComponent<ZoneSystem>();
                world.AddComponent<ZNetScene>();
                Character character = troll.AddComponent<Character>();
                character.m_level = 3;
                CharacterDrop drops = troll.AddComponent<CharacterDrop>();
                drops.m_character = character;
                CharacterDrop.Drop Row(bool levelMultiplier) => new CharacterDrop.Drop { m_prefab = hide, m_levelMultiplier = levelMultiplier };
                int Count(CharacterDrop.Drop row)
                {
                    drops.m_drops.Clear();
                    drops.m_drops.Add(row);
                    return drops.GenerateDropList().Sum(drop => drop.Value);
                }
                // A three-star troll's level row drops once, at four times its chance, not four hides.
                Assert.Equal(1, Count(Row(true)));
                // A row without the level multiplier is the same either way, with or without Drop That's level condition.
                CharacterDrop.Drop conditioned = Row(false);
                CharacterDropSessionManager.DropInstanceTable.Add(conditioned, new DropConfigInfo { DropTemplate = new CharacterDropDropTemplate { Conditions = { new ConditionLevelMin { MinLevel = 2 } } } });
                Assert.Equal((1, 1), (Count(conditioned), Count(Row(false))));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, troll, hide }) Object.Destroy(gameObject);
                (ZoneSystem.instance, ZNetScene.instance) = (zones, scene);
            }
        }
    }
}
