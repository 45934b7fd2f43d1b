/*
 * Builds an inactive biome-found stinger with an audio source at priority 128 and an inactive
 * child source at priority 200. It assigns the stinger to a MessageHud that wakes only when its
 * object is activated, and expects both priorities to be 0 afterwards. A second HUD with no
 * stinger must still become MessageHud.instance, and the saved instance is put back at the end.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BiomeFoundStingerTests
    {
        [Fact]
        public void BiomeFoundSoundsGetTopPriorityAndAHudWithoutThemWakesAsUsual()
        {
            _ = StartedPlugin.Plugin;
            MessageHud previous = MessageHud.instance;
            GameObject stinger = new GameObject("sfx_biome_found"), hud = new GameObject("Hud"), bare = new GameObject("BareHud");
            try
            {
                stinger.SetActive(false);
                AudioSource music = stinger.AddComponent<AudioSource>(), echo = new GameObject("echo").AddComponent<AudioSource>();
                echo.transform.SetParent(stinger.transform);
                echo.gameObject.SetActive(false);
                (music.priority, echo.priority) = (128, 200);
                // Adding the component while the object is inactive delays its wake until
                // activation, so the stinger field is already set when it wakes.
                hud.SetActive(false);
                hud.AddComponent<MessageHud>().m_biomeFoundStinger = stinger;
                hud.SetActive(true);
                Assert.Equal((0, 0), (music.priority, echo.priority));
                bare.AddComponent<MessageHud>();
                Assert.Same(bare.GetComponent<MessageHud>(), MessageHud.instance);
            }
            finally
            {
                Object.Destroy(stinger);
                Object.Destroy(hud);
                Object.Destroy(bare);
                MessageHud.instance = previous;
            }
        }
    }
}
