/*
 * Checks that PlayerStatsOverlay's death label shows the Deaths stat of the current game's
 * profile, not the overlay's own Deaths counter. The label updates on each refresh and goes empty
 * when there is no Game instance. The private static label field is swapped for a test label by
 * reflection. The label, the counter, the world and Game.instance are restored in finally.
 */
using FedoHud;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FedoHudDeathsTests
    {
        [Fact]
        public void DeathCounterShowsTheCurrentProfilesDeaths()
        {
            _ = StartedPlugin.Plugin;
            Game game = Game.instance;
            GameObject world = new GameObject("FedoDeathsWorld");
            var deathText = AccessTools.Field(typeof(PlayerStatsOverlay), "_deathText");
            object text = deathText.GetValue(null);
            try
            {
                TMP_Text label = Ui.Child<TextMeshProUGUI>(world, "Deaths");
                deathText.SetValue(null, label);
                // The overlay's own counter is set to 9, so the asserts show that it is not what
                // the label displays.
                PlayerStatsOverlay.Deaths = 9;
                Game.instance = world.AddComponent<Game>();
                Game.instance.GetPlayerProfile().m_playerStats[0][PlayerStatType.Deaths] = 3f;
                PlayerStatsOverlay.Refresh(true, false, false);
                Assert.Equal("3", label.text);
                Game.instance.GetPlayerProfile().m_playerStats[0][PlayerStatType.Deaths] = 4f;
                PlayerStatsOverlay.Refresh(true, false, false);
                Assert.Equal("4", label.text);
                // With no game running, there is no profile to count.
                Game.instance = null;
                PlayerStatsOverlay.Refresh(true, false, false);
                // An empty label, not a zero, when there is no profile.
                Assert.Equal("", label.text);
            }
            finally
            {
                deathText.SetValue(null, text);
                PlayerStatsOverlay.Deaths = 0;
                Object.Destroy(world);
                Game.instance = game;
            }
        }
    }
}
