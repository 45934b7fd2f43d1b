/*
 * Checks that GroupHoverHighlight.HideAll deactivates a button's hover plate only while some
 * button is lifted. One BuildUiPieceButton on a throwaway object is lifted and then lowered, and
 * the plate is read back from the static Plates map keyed by that button.
 */
using ComfortMe;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortPlateHidingTests
    {
        [Fact]
        public void PlatesAreHiddenOnlyWhileOneIsLifted()
        {
            // The value is thrown away; only the read of StartedPlugin.Plugin is wanted, before
            // any other call runs.
            _ = StartedPlugin.Plugin;
            GameObject world = new GameObject("ComfortPlateWorld");
            try
            {
                BuildUiPieceButton button = world.AddComponent<BuildUiPieceButton>();
                // The first call after the start always runs.
                GroupHoverHighlight.HideAll();
                GroupHoverHighlight.SetLift(button, true);
                // Lifting the button registered its plate in Plates under the button as key.
                GameObject plate = GroupHoverHighlight.Plates[button];
                GroupHoverHighlight.HideAll();
                Assert.False(plate.activeSelf);
                // Lowered, nothing is lifted: HideAll is skipped and the plate stays.
                GroupHoverHighlight.SetLift(button, false);
                GroupHoverHighlight.HideAll();
                Assert.True(plate.activeSelf);
            }
            finally
            {
                Object.Destroy(world);
                // Plates is static and outlives the test, so it is emptied here so that the
                // destroyed button is not left as a key for later tests.
                GroupHoverHighlight.Plates.Clear();
            }
        }
    }
}
