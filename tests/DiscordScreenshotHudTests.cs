using DiscordBot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordScreenshotHudTests
    {
        [Fact]
        public void HudIsHiddenOnlyWhenPresentAndRestoredOnlyAfterItsOwnHide()
        {
            _ = StartedPlugin.Plugin;
            Hud previous = Hud.instance;
            GameObject hudObject = new GameObject("DiscordHud");
            try
            {
                // No HUD (a dedicated server, the main menu): both calls pass by.
                Hud.instance = null;
                Screenshot.HideHud();
                Screenshot.ShowHud();
                Hud hud = hudObject.AddComponent<Hud>();
                hud.m_rootObject = new GameObject("DiscordHudRoot");
                hud.m_rootObject.transform.SetParent(hudObject.transform);
                // A HUD the player hid is not shown by a restore that no screenshot asked for.
                hud.m_rootObject.SetActive(false);
                Screenshot.ShowHud();
                Assert.False(hud.m_rootObject.activeSelf);
                hud.m_rootObject.SetActive(true);
                Screenshot.HideHud();
                Assert.False(hud.m_rootObject.activeSelf);
                Screenshot.ShowHud();
                Assert.True(hud.m_rootObject.activeSelf);
            }
            finally
            {
                Hud.instance = previous;
                Object.Destroy(hudObject);
            }
        }
    }
}
