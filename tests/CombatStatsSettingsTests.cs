/*
 * Checks that changing CombatStats meter settings writes them to settings.dat under
 * combat-stats-state. Each change is read back from the file straight away, so the file is
 * rewritten on every change. The header comes first, and the later Show key is listed before
 * WindowSeconds under [Meter].
 */
using System.IO;
using BepInEx;
using CombatStats;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CombatStatsSettingsTests
    {
        [Fact]
        public void MeterSettingsChangedInGameAreKeptInTheirOwnFile()
        {
            _ = StartedPlugin.Plugin;
            string path = Path.Combine(Paths.BepInExRootPath, "combat-stats-state", "settings.dat");
            (int window, bool shown) = (CombatStatsPlugin.WindowSeconds.Value, CombatStatsPlugin.ShowMeter.Value);
            try
            {
                CombatStatsPlugin.WindowSeconds.Value = 45;
                Assert.Contains("[Meter]\nWindowSeconds = 45\n", File.ReadAllText(path));
                CombatStatsPlugin.ShowMeter.Value = false;
                string text = File.ReadAllText(path);
                Assert.Contains("[Meter]\nShow = false\nWindowSeconds = 45\n", text);
                Assert.StartsWith("## CombatStats settings this player changed in game.", text);
            }
            finally
            {
                // Setting the original values back writes the file again, so it is deleted only
                // after both are restored.
                CombatStatsPlugin.WindowSeconds.Value = window;
                CombatStatsPlugin.ShowMeter.Value = shown;
                File.Delete(path);
            }
        }
    }
}
