/*
 * Checks that a fireplace named "$piece_snowlantern" gets the configured light radius, while other
 * fireplaces keep the range already on their light. The configured value is saved, set to 12 for
 * the test, and restored in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SnowLanternLightTests
    {
        [Fact]
        public void SnowLanternsTakeTheConfiguredLightRadiusAndOtherFiresKeepTheirs()
        {
            _ = StartedPlugin.Plugin;
            float radius = Plugin.SnowLanternLightRadius.Value;
            GameObject lantern = new GameObject("piece_snowlantern"), torch = new GameObject("piece_groundtorch");
            try
            {
                Plugin.SnowLanternLightRadius.Value = 12f;
                // Builds a Fireplace with the given name and a child light of range 5, adds a
                // LightLod, and then reads the range back.
                float Light(GameObject piece, string name)
                {
                    piece.AddComponent<Fireplace>().m_name = name;
                    GameObject glow = new GameObject("Light");
                    glow.transform.SetParent(piece.transform);
                    glow.AddComponent<Light>().range = 5f;
                    // The range is read straight after this component is added, so the 12 must be
                    // applied by the time the add returns.
                    glow.AddComponent<LightLod>();
                    return glow.GetComponent<Light>().range;
                }
                // The lantern is matched by its Fireplace name, and its 5 becomes the configured
                // 12.
                Assert.Equal(12f, Light(lantern, "$piece_snowlantern"));
                // A ground torch keeps the range of 5 it was given.
                Assert.Equal(5f, Light(torch, "$piece_groundtorch"));
            }
            finally
            {
                Plugin.SnowLanternLightRadius.Value = radius;
                Object.Destroy(lantern);
                Object.Destroy(torch);
            }
        }
    }
}
