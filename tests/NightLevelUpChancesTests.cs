/*
 * Checks that StarLevelSystem's level roll applies its night bonus only while EnvMan reports
 * night, using one fixed roll and chance table.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using LevelSelection = global::StarLevelSystem.modules.LevelSystem.LevelSelection;

namespace EpicLootProgressionFix.Tests
{
    public class NightLevelUpChancesTests
    {
        // A 50% chance of a second star, raised by a 1.5 night bonus to 75%, against a roll of 60.
        private static int Roll() => LevelSelection.DetermineLevelRollResult(0.6f, 3,
            new SortedDictionary<int, float> { [1] = 50f }, new SortedDictionary<int, float>(), 1f, 1.5f, 1f);

        [Fact]
        public void TheNightBonusCountsOnlyAtNight()
        {
            _ = StartedPlugin.Plugin;
            EnvMan previous = EnvMan.instance;
            GameObject sky = new GameObject("Sky");
            try
            {
                // A fresh EnvMan becomes the instance the roll reads; the previous one is put back
                // afterwards.
                EnvMan.instance = sky.AddComponent<EnvMan>();
                // At 0.5 the plain 50% chance loses to the 0.6 roll, so the level stays 1. At 0.9
                // the bonus lifts the chance to 75%, the roll passes and the level becomes 2.
                EnvMan.instance.m_smoothDayFraction = 0.5f;
                Assert.Equal(1, Roll());
                EnvMan.instance.m_smoothDayFraction = 0.9f;
                Assert.Equal(2, Roll());
            }
            finally
            {
                EnvMan.instance = previous;
                Object.Destroy(sky);
            }
        }
    }
}
