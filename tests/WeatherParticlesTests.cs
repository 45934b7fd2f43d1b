/*
 * Checks that EnvMan's InterpolateEnvironment, with the plugin started, gives the blended setup
 * the target's particle systems at both a low and a high blend, and leaves the source setup's
 * particle list untouched. The method is reached through reflection, and EnvMan.instance is put
 * back afterwards.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WeatherParticlesTests
    {
        [Fact]
        public void BlendedWeatherTakesTheTargetsParticles()
        {
            // Read only for its side effect of starting the plugin. The value is discarded.
            _ = StartedPlugin.Plugin;
            EnvMan previous = EnvMan.instance;
            GameObject world = new GameObject("WeatherWorld");
            try
            {
                EnvMan env = world.AddComponent<EnvMan>();
                GameObject rain = new GameObject("rain"), snow = new GameObject("snow");
                rain.transform.SetParent(world.transform);
                snow.transform.SetParent(world.transform);
                EnvSetup clear = new EnvSetup { m_name = "Clear", m_psystems = new[] { rain } };
                EnvSetup storm = new EnvSetup { m_name = "Snow", m_psystems = new[] { snow }, m_psystemsOutsideOnly = true };
                var interpolate = AccessTools.Method(typeof(EnvMan), "InterpolateEnvironment");
                // Early in the blend the state is still the clear one, yet it shows the snow.
                foreach (float blend in new[] { 0.2f, 0.8f })
                {
                    EnvSetup mixed = (EnvSetup)interpolate.Invoke(env, new object[] { clear, storm, blend });
                    // Assert.Same checks that the blend holds the storm's own array, not a copy,
                    // at 0.2 as well as at 0.8.
                    Assert.Same(storm.m_psystems, mixed.m_psystems);
                    Assert.True(mixed.m_psystemsOutsideOnly);
                }
                // The clear setup still lists only rain, so the blend did not write into its
                // input.
                Assert.Equal(new[] { rain }, clear.m_psystems);
            }
            finally
            {
                Object.Destroy(world);
                // Restores the instance the test found, so the destroyed world's EnvMan does not
                // stay current for later tests.
                EnvMan.instance = previous;
            }
        }
    }
}
