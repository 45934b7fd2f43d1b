/*
 * Checks that EnvMan gives the mild biomes one shared weather set built from named presets. Each
 * biome keeps its own entries, such as an Ashlands override, and a biome with its own list, such
 * as Swamp, keeps that list. If a preset the shared set needs is missing, the lookup throws.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class SharedWeatherTests
    {
        /// <summary>
        /// Adds an EnvMan with one EnvSetup per given preset name. Plains gets Heath clear plus an
        /// Ashrain entry with the Ashlands override and no resolved setup. Swamp gets only Rain.
        /// </summary>
        private static EnvMan Weather(GameObject world, params string[] presets)
        {
            EnvMan env = world.AddComponent<EnvMan>();
            env.m_environments.AddRange(presets.Select(name => new EnvSetup { m_name = name }));
            EnvEntry Entry(string name) => new EnvEntry { m_environment = name, m_env = env.m_environments.Find(e => e.m_name == name) };
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Plains, m_environments = { Entry("Heath clear"), new EnvEntry { m_environment = "Ashrain", m_ashlandsOverride = true } } });
            env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Swamp, m_environments = { Entry("Rain") } });
            return env;
        }

        [Fact]
        public void MildBiomesShareOneWeatherSetAndKeepTheirOverrides()
        {
            _ = StartedPlugin.Plugin;
            EnvMan previous = EnvMan.instance;
            GameObject world = new GameObject("WeatherWorld");
            try
            {
                EnvMan env = Weather(world, "Rain", "LightRain", "Misty", "Clear", "ThunderStorm", "Heath clear", "DeepForest Mist");
                var plains = env.GetAvailableEnvironments(new BiomeSector { Biome = Heightmap.Biome.Plains });
                // In Plains, its own Heath clear takes the fourth slot, the one whose weight is
                // the clear weather setting, and Ashrain comes last.
                Assert.Equal(new[] { "Rain", "LightRain", "Misty", "Heath clear", "ThunderStorm", "Ashrain" }, plains.Select(e => e.m_environment));
                Assert.Equal(new[] { 1f, 1f, 2f, Plugin.ClearWeatherWeight.Value, 1f }, plains.Take(5).Select(e => e.m_weight));
                // Meadows has no biome entry of its own here, yet still gets the shared set, with
                // plain Clear in that fourth slot.
                Assert.Equal("Clear", env.GetAvailableEnvironments(new BiomeSector { Biome = Heightmap.Biome.Meadows })[3].m_environment);
                Assert.Equal(new[] { "Rain" }, env.GetAvailableEnvironments(new BiomeSector { Biome = Heightmap.Biome.Swamp }).Select(e => e.m_environment));
                // A world without the thunderstorm preset can't build the shared set.
                EnvMan broken = Weather(new GameObject("BrokenWeather"), "Rain", "LightRain", "Misty", "Clear");
                Object.Destroy(broken.gameObject);
                Assert.Equal("Missing shared weather: ThunderStorm", Assert.Throws<InvalidOperationException>(() => broken.GetAvailableEnvironments(new BiomeSector { Biome = Heightmap.Biome.Ocean })).Message);
            }
            finally
            {
                Object.Destroy(world);
                EnvMan.instance = previous;
            }
        }
    }
}
