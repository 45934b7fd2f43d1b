/*
 * Checks that refreshing PlayerStatsOverlay moves its panel back inside the parent canvas. With an
 * 800 by 600 canvas and a 100 by 50 panel, a saved position of (1500, 900) becomes (350, 275). A
 * position already inside the canvas stays where it is.
 */
using FedoHud;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FedoHudPositionTests
    {
        [Fact]
        public void OverlayIsMovedBackInsideItsCanvas()
        {
            _ = StartedPlugin.Plugin;
            GameObject canvas = new GameObject("FedoCanvas", typeof(RectTransform));
            var deathText = AccessTools.Field(typeof(PlayerStatsOverlay), "_deathText");
            object text = deathText.GetValue(null);
            try
            {
                RectTransform screen = (RectTransform)canvas.transform;
                screen.sizeDelta = new Vector2(800f, 600f);
                RectTransform panel = Ui.Child<Image>(canvas, "Overlay").rectTransform;
                panel.sizeDelta = new Vector2(100f, 50f);
                // The death label sits inside the panel, the object that the refresh moves.
                deathText.SetValue(null, Ui.Child<TextMeshProUGUI>(panel.gameObject, "Deaths"));
                // Saved on a larger screen: far off the right and top edges.
                panel.localPosition = new Vector3(1500f, 900f, 0f);
                PlayerStatsOverlay.Refresh(true, false, false);
                // Half the canvas less half the panel: 400 - 50 = 350 across and 300 - 25 = 275
                // up.
                Assert.Equal(new Vector3(350f, 275f, 0f), panel.localPosition);
                // A place inside the screen is kept.
                panel.localPosition = new Vector3(-100f, 20f, 0f);
                PlayerStatsOverlay.Refresh(true, false, false);
                Assert.Equal(new Vector3(-100f, 20f, 0f), panel.localPosition);
            }
            finally
            {
                deathText.SetValue(null, text);
                Object.Destroy(canvas);
            }
        }
    }
}
