/*
 * Checks that the fog density of a misty environment thins toward the clear environment's fog as
 * the camera rises, using a world generator whose ground height is 20. The Fog helper moves the
 * camera, steps one second and applies the Misty environment through SetEnv. It then reads
 * RenderSettings.fogDensity. The saved singletons, the local player and the global fog density are
 * restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HighAltitudeFogTests
    {
        [Fact]
        public void FogThinsToTheClearWeatherHighAboveTheGroundOnly()
        {
            _ = StartedPlugin.Plugin;
            (ZoneSystem zones, WorldGenerator generator, EnvMan env, Player local) = (ZoneSystem.instance, WorldGenerator.instance, EnvMan.instance, Player.m_localPlayer);
            float fog = RenderSettings.fogDensity;
            GameObject world = new GameObject("FogWorld"), view = new GameObject("FogCamera");
            try
            {
                (WorldGenerator.instance, Player.m_localPlayer) = (new WorldGenerator { m_height = 20f }, null);
                world.AddComponent<ZoneSystem>();
                EnvMan weather = world.AddComponent<EnvMan>();
                EnvSetup mist = new EnvSetup { m_name = "Misty", m_fogDensityDay = 0.05f };
                // Clear's 0.002 is the density that high altitude thins to; Misty's 0.05 is the
                // density near the sea.
                weather.m_environments.AddRange(new[] { new EnvSetup { m_name = "Clear", m_fogDensityDay = 0.002f }, mist });
                view.AddComponent<Camera>();
                float Fog(float height)
                {
                    view.transform.position = new Vector3(0f, height, 0f);
                    Frames.Step(1f);
                    // The environment is applied after the camera has moved, so the density read
                    // reflects the new height.
                    weather.SetEnv(mist, 1f, 0f, 0f, 0f, 1f);
                    return RenderSettings.fogDensity;
                }
                // 200 m above the sea (the water level 30 is above the ground 20): the clear day's fog.
                Assert.Equal(0.002f, Fog(230f), 5);
                // Halfway up, half cleared; near the sea the weather's own fog.
                Assert.Equal(0.026f, Fog(150f), 5);
                Assert.Equal(0.05f, Fog(40f), 5);
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(view);
                (ZoneSystem.instance, WorldGenerator.instance, EnvMan.instance, Player.m_localPlayer) = (zones, generator, env, local);
                // SetEnv writes the global fog density, so it is put back.
                RenderSettings.fogDensity = fog;
            }
        }
    }
}
