/*
 * Checks the simulation distance setting: its range is 2 to 4, level 2 reads as low and 5 as high,
 * and stored levels are clamped on load once the first-launch flag is set. It also checks that
 * applying the Low preset keeps the player's distance, and that ZonesWithinRadius answers a
 * diagonal case differently depending on its last argument. Both player prefs values are saved at
 * the start and written back in finally, together with ZoneSystem.instance, so the test leaves no
 * settings behind.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SimulationPresetsTests
    {
        [Fact]
        public void SimulationDistanceOffersLowMediumAndHighAndPresetsKeepTheChoice()
        {
            _ = StartedPlugin.Plugin;
            const string flag = "ProgressionFixSimulationPresets";
            (int saved, int initialized) = (PlatformPrefs.GetInt("SimulationDistance", 4), PlatformPrefs.GetInt(flag));
            ZoneSystem previous = ZoneSystem.instance;
            GameObject world = new GameObject("SettingsWorld");
            try
            {
                Assert.Equal((2, 4), (GraphicsSettingInt.SimulationDistance.GetRange().m_min, GraphicsSettingInt.SimulationDistance.GetRange().m_max));
                var settings = world.AddComponent<Valheim.SettingsGui.GraphicsSettings>();
                Assert.Equal(Localization.instance.Localize("$settings_low"), settings.GetSimulationDistanceText(2));
                Assert.Equal(Localization.instance.Localize("$settings_high"), settings.GetSimulationDistanceText(5));
                // A stored level is clamped into 2 to 4 once the first launch has set it.
                GraphicsSettingsManager manager = new GraphicsSettingsManager();
                // A flag of 1 means the first launch is over, so the loads below clamp the stored
                // value instead of setting it afresh.
                PlatformPrefs.SetInt(flag, 1);
                // Stored 1 is below the minimum and loads as 2; stored 3 is in range and loads
                // unchanged.
                foreach ((int stored, int loaded) in new[] { (1, 2), (3, 3) })
                {
                    PlatformPrefs.SetInt("SimulationDistance", stored);
                    manager.LoadGraphicsSettingsFromPlayerPrefs();
                    Assert.Equal(loaded, manager.CurrentPlayerSettingsRaw.m_simulationDistance);
                }
                // Picking the low preset leaves the simulation distance where the player put it.
                GraphicsSettingsState state = new GraphicsSettingsState { m_simulationDistance = 3 };
                // The last argument is passed as true; the distance 3 set on the state must
                // survive while the preset still switches anti-aliasing off.
                manager.SetGraphicsSettingsFromPreset(new GraphicsModeConfiguration(), ref state, GraphicsSettingsPreset.Low, true);
                Assert.Equal((3, false), (state.m_simulationDistance, state.m_antiAliasing));
                // Near zones cover a square.
                ZoneSystem zones = world.AddComponent<ZoneSystem>();
                // From zone (0,0), zone (2,2) is two steps away on both axes; radius 2 includes it
                // when the flag is false and excludes it when it is true.
                Assert.True(zones.ZonesWithinRadius(new Vector2s(0, 0), new Vector2s(2, 2), 2, false));
                Assert.False(zones.ZonesWithinRadius(new Vector2s(0, 0), new Vector2s(2, 2), 2, true));
            }
            finally
            {
                Object.Destroy(world);
                ZoneSystem.instance = previous;
                PlatformPrefs.SetInt("SimulationDistance", saved);
                PlatformPrefs.SetInt(flag, initialized);
            }
        }
    }
}
