/*
 * Checks that the shown skills choice is saved to a personal skills.dat file, while the shared
 * config's entry with the same definition keeps Swords,Bows. The finally block writes that value
 * back to the personal file.
 */
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FedoHudSkillsTests
    {
        [Fact]
        public void SkillChoicesAreKeptInThePersonalFile()
        {
            _ = StartedPlugin.Plugin;
            ConfigFile shared = Chainloader.PluginInfos["fedo.hud"].Instance.Config;
            ConfigEntry<string> skills = FedoHudPreferencesTests.Held<string>("_shownSkills");
            try
            {
                Assert.EndsWith("skills.dat", skills.ConfigFile.ConfigFilePath);
                skills.Value = "Axes";
                Assert.Contains("Shown skills = Axes", File.ReadAllText(skills.ConfigFile.ConfigFilePath));
                Assert.Equal("Swords,Bows", ((ConfigEntry<string>)shared[skills.Definition]).Value);
            }
            finally
            {
                skills.Value = "Swords,Bows";
            }
        }
    }
}
