/*
 * Checks that the tutorial overlay's darkening image stays enabled while tutorialActive is true
 * and is switched off on the first stepped frame after it turns false. Both fields are set
 * directly on a fresh component, so the frame update alone decides the image state.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingTutorialOverlayTests
    {
        [Fact]
        public void TheDarkeningGoesOnceTheTutorialEnds()
        {
            _ = StartedPlugin.Plugin;
            GameObject screen = new GameObject("TutorialScreen");
            try
            {
                TutorialOverlay tutorial = screen.AddComponent<TutorialOverlay>();
                (tutorial.tutorialActive, tutorial.overlayImage) = (true, screen.AddComponent<Image>());
                tutorial.overlayImage.enabled = true;
                // While the tutorial runs the screen stays dark; the frame after it ends, it clears.
                Frames.Step();
                Assert.True(tutorial.overlayImage.enabled);
                // Only the flag changes here; the image is left untouched, so the next frame's
                // update must switch it off.
                tutorial.tutorialActive = false;
                Frames.Step();
                Assert.False(tutorial.overlayImage.enabled);
            }
            finally
            {
                Object.Destroy(screen);
            }
        }
    }
}
