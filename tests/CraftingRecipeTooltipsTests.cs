/*
 * Checks that hovering a recipe places a shared static tooltip object beside the cursor and gives
 * it a ScrollRect. The test swaps in its own bare 300 x 400 tooltip, moves a hovered object, calls
 * OnHoverStart on a handler component, steps one frame and reads where the tooltip ended up. The
 * static current and tooltip fields are saved first and put back in the finally block, so other
 * tests see them unchanged.
 */
using AzuAntiArthriticCrafting.Handlers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingRecipeTooltipsTests
    {
        [Fact]
        public void ARecipeTooltipScrollsAndStaysBesideTheCursorOnScreen()
        {
            // The value is discarded; the read is kept only for whatever accessing the plugin sets
            // up before the test runs.
            _ = StartedPlugin.Plugin;
            (RecipeHoverTooltip current, GameObject tooltip) = (RecipeHoverTooltip.m_current, RecipeHoverTooltip.m_tooltip);
            GameObject panel = new GameObject("RecipePanel"), hovered = new GameObject("HoveredRecipe");
            try
            {
                RecipeHoverTooltip handler = panel.AddComponent<RecipeHoverTooltip>();
                RecipeHoverTooltip.m_tooltip = new GameObject("RecipeTooltip");
                RecipeHoverTooltip.m_tooltip.AddComponent<RectTransform>().sizeDelta = new Vector2(300f, 400f);
                // The position is read only after Frames.Step, so the placement done during that
                // frame is what gets compared.
                Vector3 Shown(Vector3 cursor)
                {
                    hovered.transform.position = cursor;
                    handler.OnHoverStart(hovered);
                    Frames.Step();
                    return RecipeHoverTooltip.m_tooltip.transform.position;
                }
                // Right of the middle, the 300 x 400 box opens to the left of the cursor and is
                // pushed down to fit; left of it, it opens 20 px to the right.
                Assert.Equal(new Vector3(1190f, 405f, 0f), Shown(new Vector3(1500f, 200f, 0f)));
                // The tooltip was created with only a RectTransform, so this ScrollRect was added
                // by the hover itself.
                Assert.NotNull(RecipeHoverTooltip.m_tooltip.GetComponent<ScrollRect>());
                // Worked: cursor x 100 plus 20 gives 120, and y 900 is left as it is because the
                // box fits there.
                Assert.Equal(new Vector3(120f, 900f, 0f), Shown(new Vector3(100f, 900f, 0f)));
            }
            finally
            {
                // The tooltip destroyed here is the test's own; the saved one is restored on the
                // next line.
                foreach (GameObject gone in new[] { panel, hovered, RecipeHoverTooltip.m_tooltip })
                    Object.Destroy(gone);
                (RecipeHoverTooltip.m_current, RecipeHoverTooltip.m_tooltip) = (current, tooltip);
            }
        }
    }
}
