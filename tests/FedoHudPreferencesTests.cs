/*
 * Checks that FedoHud's player stats toggle and compass position are held in a personal
 * preferences.dat file rather than the plugin's shared config. The player stats overlay position
 * stays in the shared file. Held reads, by reflection, the entry that a private field of the
 * running FedoHud plugin holds now; FedoHudSkillsTests uses it too.
 */
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FedoHudPreferencesTests
    {
        // The entry that FedoHud's own field holds now.
        internal static ConfigEntry<T> Held<T>(string field) =>
            (ConfigEntry<T>)AccessTools.Field(Chainloader.PluginInfos["fedo.hud"].Instance.GetType(), field).GetValue(Chainloader.PluginInfos["fedo.hud"].Instance);

        [Fact]
        public void TogglesAndOverlayPositionsAreKeptInThePersonalFile()
        {
            _ = StartedPlugin.Plugin;
            ConfigFile shared = Chainloader.PluginInfos["fedo.hud"].Instance.Config;
            ConfigEntry<bool> toggle = Held<bool>("_showPlayerStats");
            ConfigEntry<float> compass = Held<float>("_compassPositionY");
            try
            {
                Assert.EndsWith("preferences.dat", toggle.ConfigFile.ConfigFilePath);
                Assert.EndsWith("preferences.dat", compass.ConfigFile.ConfigFilePath);
                // The player stats overlay's position stays shared.
                Assert.Same(shared, Held<float>("_playerStatsPositionX").ConfigFile);
                toggle.Value = false;
                compass.Value = 12f;
                string saved = File.ReadAllText(toggle.ConfigFile.ConfigFilePath);
                Assert.Contains("Show player stats = false", saved);
                Assert.Contains("Compass position Y = 12", saved);
                // The shared file's entry with the same definition keeps true, so the personal
                // write did not reach it.
                Assert.True(((ConfigEntry<bool>)shared[toggle.Definition]).Value);
            }
            finally
            {
                // Writing the defaults back leaves the personal file as the later tests expect it.
                toggle.Value = true;
                compass.Value = 0f;
            }
        }
    }
}
