/*
 * Checks that hovering a tooltip whose window prefab differs from the open window's destroys that
 * window and opens one from the new prefab. A hover with the same prefab keeps the open window.
 * The open window is read through reflection from UITooltip's private static m_tooltip field.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TooltipWindowsTests
    {
        /// <summary>
        /// Returns the window UITooltip currently has open, read from its private static field.
        /// </summary>
        private static GameObject Open() => (GameObject)AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null);

        /// <summary>
        /// Creates a hover target on its own GameObject with the given window prefab and text.
        /// </summary>
        private static UITooltip Tooltip(GameObject prefab, string text)
        {
            UITooltip tooltip = new GameObject("hover").AddComponent<UITooltip>();
            (tooltip.m_tooltipPrefab, tooltip.m_text) = (prefab, text);
            return tooltip;
        }

        [Fact]
        public void HoveringATooltipOfAnotherKindOpensItsOwnWindow()
        {
            _ = StartedPlugin.Plugin;
            GameObject plain = new GameObject("PlainTooltip"), wide = new GameObject("WideTooltip");
            plain.AddComponent<TextMeshProUGUI>();
            wide.AddComponent<TextMeshProUGUI>();
            // Two hovers share the wide prefab so the reuse case can be checked.
            UITooltip first = Tooltip(plain, "Axe"), second = Tooltip(wide, "Swords"), third = Tooltip(wide, "Bows");
            try
            {
                first.OnHoverStart(first.gameObject);
                GameObject axe = Open();
                second.OnHoverStart(second.gameObject);
                GameObject swords = Open();
                // Unity's bool conversion of a destroyed object is false, so this shows the plain
                // window was destroyed when the wide one opened.
                Assert.False(axe);
                // The opened window is an instance of the wide prefab, so its name begins with the
                // prefab's name.
                Assert.StartsWith("WideTooltip", swords.name);
                // A tooltip of the same kind reuses the open window.
                third.OnHoverStart(third.gameObject);
                Assert.Same(swords, Open());
            }
            finally
            {
                // The window is hidden before its prefabs and hover objects are destroyed.
                UITooltip.HideTooltip();
                foreach (Object made in new Object[] { plain, wide, first.gameObject, second.gameObject, third.gameObject })
                    Object.Destroy(made);
            }
        }
    }
}
