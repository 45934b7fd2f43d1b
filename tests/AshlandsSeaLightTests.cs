/*
 * Checks that, under dim ambient light, the `_AshlandsColorTop` colour on a WaterVolume's water
 * surface material is scaled up from the colour it started with, while a surface using another
 * shader keeps its colour. Each probe sets grey ambient light, advances frames, calls
 * EnvMan.SetEnv and reads the colour back from the shared material. Ambient light and every
 * created object are restored or destroyed in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AshlandsSeaLightTests
    {
        [Fact]
        public void AshlandsWaterBrightensInDimLightFromItsOwnColoursAndOtherMaterialsStay()
        {
            _ = StartedPlugin.Plugin;
            // Ambient light is global render state, so it is saved here and put back in finally
            // for later tests.
            Color ambient = RenderSettings.ambientLight;
            GameObject sea = new GameObject("AshlandsSea"), pond = new GameObject("AshlandsPond");
            int top = Shader.PropertyToID("_AshlandsColorTop");
            Material water = new Material(Shader.Find("Custom/Water")) { name = "AshlandsWater" };
            Material glass = new Material(Shader.Find("Custom/Glass")) { name = "AshlandsGlass" };
            // Both materials start from the same colour, so the last assertion can compare the
            // glass against the same 0.2 red the water began with.
            water.SetColor(top, new Color(0.2f, 0.1f, 0.04f, 0.5f));
            glass.SetColor(top, new Color(0.2f, 0.1f, 0.04f, 0.5f));
            try
            {
                sea.AddComponent<WaterVolume>().m_waterSurface = sea.AddComponent<MeshRenderer>();
                sea.GetComponent<MeshRenderer>().sharedMaterial = water;
                pond.AddComponent<WaterVolume>().m_waterSurface = pond.AddComponent<MeshRenderer>();
                pond.GetComponent<MeshRenderer>().sharedMaterial = glass;
                EnvMan weather = sea.AddComponent<EnvMan>();
                // Top reads the water material only, so the glass is checked directly at the end
                // rather than through this helper.
                Color Top(float light)
                {
                    RenderSettings.ambientLight = new Color(light, light, light);
                    Frames.Step(0.5f);
                    weather.SetEnv(new EnvSetup(), 1f, 0f, 0f, 0f, 0.5f);
                    return water.GetColor(top);
                }
                // Light 0.5 gives the factor 3.55; alpha keeps.
                Color dim = Top(0.5f);
                // Red is rounded to three places because 0.2 × 3.55 gives 0.71 only up to float
                // error, while alpha must come back as exactly 0.5.
                Assert.Equal((0.71f, 0.5f), (Mathf.Round(dim.r * 1000f) / 1000f, dim.a));
                // Clear light brings back the native colour, not a compounded one.
                Assert.Equal(0.2f, Top(1.2f).r, 4);
                // Going bright and then dim again must give 0.71, not 0.71 × 3.55, so the factor
                // is applied to the native 0.2 each time rather than to the last brightened value.
                Assert.Equal(0.71f, Top(0.5f).r, 4);
                // A surface that is not water is left alone.
                Assert.Equal(0.2f, glass.GetColor(top).r, 4);
            }
            finally
            {
                RenderSettings.ambientLight = ambient;
                // The materials are destroyed too, so they do not outlive the test.
                foreach (Object gone in new Object[] { sea, pond, water, glass })
                    Object.Destroy(gone);
            }
        }

    }
}
