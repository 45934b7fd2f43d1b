/*
 * Checks how the per-level loot scale adds drops for each star. A level 3 troll has one hide drop,
 * and Drops sums its drop lists over 200 kills, so the totals are 200 times the average per kill.
 * Custom amounts are checked through MultiplyLootPerLevel with a fixed distance bonus. The scale
 * setting and ZNetScene.instance are restored afterwards.
 */
using UnityEngine;
using Xunit;
using LootStyles = global::StarLevelSystem.modules.Loot.LootStyles;
using ValConfig = global::StarLevelSystem.common.ValConfig;
using DistanceLootModifier = global::StarLevelSystem.common.DataObjects.DistanceLootModifier;

namespace EpicLootProgressionFix.Tests
{
    public class StarLootScalingTests
    {
        /// <summary>
        /// Generates 200 drop lists and adds up every amount, so a steady 2 per kill gives 400.
        /// </summary>
        private static int Drops(CharacterDrop drops)
        {
            int dropped = 0;
            for (int roll = 0; roll < 200; roll++)
                foreach (var drop in drops.GenerateDropList()) dropped += drop.Value;
            return dropped;
        }

        [Fact]
        public void EachStarAddsThePerLevelScale()
        {
            _ = StartedPlugin.Plugin;
            (float scale, ZNetScene scene) = (ValConfig.PerLevelLootScale.Value, ZNetScene.instance);
            GameObject troll = new GameObject("Troll"), hide = new GameObject("TrollHide"), world = new GameObject("LootWorld");
            try
            {
                // A ZNetScene on the active world is in place while the drop lists are generated.
                world.AddComponent<ZNetScene>();
                CharacterDrop drops = troll.AddComponent<CharacterDrop>();
                drops.m_character = troll.AddComponent<Character>();
                // Level 3 means two stars beyond the base level.
                drops.m_character.m_level = 3;
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = hide });
                // Two stars at 0.5 each double the hide, not the game's four times.
                ValConfig.PerLevelLootScale.Value = 0.5f;
                // 1 + 2 × 0.5 = 2 hides a kill, 200 × 2 = 400.
                Assert.Equal(400, Drops(drops));
                // At 0.25 each, 1.5 hides a kill: one or two, by chance.
                ValConfig.PerLevelLootScale.Value = 0.25f;
                // 1.5 a kill averages 300 over 200 kills; the range allows for chance.
                Assert.InRange(Drops(drops), 240, 360);
                // A custom amount grows by its share of the per-level scale and the distance bonus.
                DistanceLootModifier distance = new DistanceLootModifier { MinAmountScaleFactorBonus = 0.5f, MaxAmountScaleFactorBonus = 0.5f };
                ValConfig.PerLevelLootScale.Value = 0.5f;
                // A base amount of 10 becomes 20 at level 2 with a full share.
                Assert.Equal(20, LootStyles.MultiplyLootPerLevel(10, 2, distance, 1f, null));
                // With a 0.25 share at level 3, 10 becomes 15.
                Assert.Equal(15, LootStyles.MultiplyLootPerLevel(10, 3, distance, 0.25f, null));
            }
            finally
            {
                (ValConfig.PerLevelLootScale.Value, ZNetScene.instance) = (scale, scene);
                Object.Destroy(world);
                Object.Destroy(troll);
                Object.Destroy(hide);
            }
        }
    }
}
