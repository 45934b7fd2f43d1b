/*
 * Checks that under a Null graphics device the AmplifyOcclusionEffect comes up disabled and
 * FejdStartup makes no character preview, while under Direct3D11 both appear. Each pass sets the
 * device type, adds a fresh effect, and activates a new menu object whose player prefab is the
 * preview template. Previews are counted by the "(Clone)" name Instantiate gives them, and are
 * removed before the next pass.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HeadlessRenderingTests
    {
        [Fact]
        public void WithoutGraphicsTheOcclusionEffectAndCharacterPreviewAreSkipped()
        {
            _ = StartedPlugin.Plugin;
            (GraphicsDeviceType device, FejdStartup menu) = (SystemInfo.graphicsDeviceType, FejdStartup.instance);
            GameObject camera = new GameObject("HeadlessCamera"), prefabs = new GameObject("HeadlessPrefabs");
            // The template itself stays inactive under this parent; only its clones carry the name
            // that Previews counts.
            prefabs.SetActive(false);
            GameObject preview = new GameObject("HeadlessPreview");
            preview.transform.SetParent(prefabs.transform);
            int Previews() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "HeadlessPreview(Clone)");
            try
            {
                foreach (GraphicsDeviceType shown in new[] { GraphicsDeviceType.Direct3D11, GraphicsDeviceType.Null })
                {
                    SystemInfo.graphicsDeviceType = shown;
                    bool drawn = shown != GraphicsDeviceType.Null;
                    Assert.Equal(drawn, camera.AddComponent<AmplifyOcclusionEffect>().enabled);
                    GameObject start = new GameObject("HeadlessMenu");
                    // The menu stays inactive until m_playerPrefab is set, so its startup code
                    // already sees the template when activation runs it.
                    start.SetActive(false);
                    start.AddComponent<FejdStartup>().m_playerPrefab = preview;
                    start.SetActive(true);
                    Assert.Equal(drawn ? 1 : 0, Previews());
                    Object.Destroy(start);
                    // Clones are destroyed after each pass so the Null pass can expect zero rather
                    // than the one left from Direct3D11.
                    foreach (Transform clone in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                        if (clone.name == "HeadlessPreview(Clone)") Object.Destroy(clone.gameObject);
                }
            }
            finally
            {
                (SystemInfo.graphicsDeviceType, FejdStartup.instance) = (device, menu);
                Object.Destroy(camera);
                Object.Destroy(prefabs);
            }
        }
    }
}
