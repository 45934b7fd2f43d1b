/*
 * Checks that world multipliers change neither the star level-up rate, creature size, nor death
 * nova damage. Each of the three values is set to 2 and then to 0.5, so both raising and lowering
 * are covered. All three values are saved first and restored in the finally block.
 */
using Xunit;
using DeathNova = global::StarLevelSystem.Modifiers.DeathNova.DeathNovaOnDeathPatch;
using WorldRates = global::StarLevelSystem.common.WorldRates;
using UnityEngine;

namespace EpicLootProgressionFix.Tests
{
    public class StarLevelWorldBalanceTests
    {
        [Fact]
        public void WorldMultipliersLeaveStarsSizesAndNovasAlone()
        {
            _ = StartedPlugin.Plugin;
            (float levelUp, float size, float rate) = (WorldRates.LevelUpMultiplier, WorldRates.SizeMultiplier, Game.m_enemyDamageRate);
            Character troll = new GameObject("Troll").AddComponent<Character>();
            try
            {
                // Level 3 fixes the nova at 60 in both passes.
                troll.m_level = 3;
                // One pass above 1 and one below, so neither direction slips through.
                foreach (float world in new[] { 2f, 0.5f })
                {
                    (WorldRates.LevelUpMultiplier, WorldRates.SizeMultiplier, Game.m_enemyDamageRate) = (world, world, world);
                    // Both rates stay at 1 whatever the world multiplier.
                    Assert.Equal(1f, WorldRates.LevelUpRate);
                    Assert.Equal(1f, WorldRates.CreatureSizeFactor());
                    // A level 3 nova deals 3 x 20 whatever the world's enemy damage rate.
                    Assert.Equal(60f, DeathNova.TriggerNova(troll));
                }
            }
            finally
            {
                (WorldRates.LevelUpMultiplier, WorldRates.SizeMultiplier, Game.m_enemyDamageRate) = (levelUp, size, rate);
                // Destroys the whole object, not just the Character component.
                Object.Destroy(troll.gameObject);
            }
        }
    }
}
