/*
 * Checks that a mouse wheel over the table's item list is ignored while a row's open tooltip has
 * text taller than its view. The wheel moves the list again once the tooltip text fits.
 */
using EpicLoot_UnityLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingTooltipScrollTests
    {
        [Fact]
        public void TableListsStandStillWhileTheOpenTooltipScrollsItsOwnText()
        {
            _ = StartedPlugin.Plugin;
            EnchantingTableUI previous = EnchantingTableUI.instance;
            GameObject tableObject = new GameObject("ScrollTable"), prefab = new GameObject("ScrollTooltipPrefab");
            try
            {
                EnchantingTableUI table = tableObject.AddComponent<EnchantingTableUI>();
                // Makes a ScrollRect whose viewport is its own 100×200 rect, with a child content
                // of the given height.
                ScrollRect Scroll(GameObject parent, float contentHeight)
                {
                    GameObject child = new GameObject("Scroll", typeof(RectTransform));
                    child.transform.SetParent(parent.transform);
                    ScrollRect scroll = child.AddComponent<ScrollRect>();
                    scroll.viewport = (RectTransform)child.transform;
                    scroll.viewport.sizeDelta = new Vector2(100f, 200f);
                    scroll.content = new GameObject("Content").AddComponent<RectTransform>();
                    scroll.content.SetParent(child.transform);
                    scroll.content.sizeDelta = new Vector2(100f, contentHeight);
                    return scroll;
                }
                // The table's item list, and a tooltip whose text is 300 high in a 200-high view.
                ScrollRect list = Scroll(tableObject, 1000f);
                ScrollRect text = Scroll(prefab, 300f);
                text.gameObject.AddComponent<ScrollWheelHandler>();
                UITooltip row = new GameObject("Row").AddComponent<UITooltip>();
                row.transform.SetParent(list.content);
                (row.m_tooltipPrefab, row.m_text) = (prefab, "A long tooltip");
                float Wheel()
                {
                    // Sends one notch up and returns the content's y after it.
                    list.OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, 1f) });
                    return list.content.anchoredPosition.y;
                }
                // With no tooltip open, one notch moves the content from 0 to -1.
                Assert.Equal(-1f, Wheel());
                // Hovering opens the tooltip from the prefab, whose 300-high text overflows its
                // 200 view, so the next notch leaves the list at -1.
                row.OnHoverStart(row.gameObject);
                Assert.Equal(-1f, Wheel());
                // A tooltip whose text fits lets the list scroll.
                text.content.sizeDelta = new Vector2(100f, 150f);
                // Hovering again reopens the tooltip with 150-high text inside the 200 view, so
                // the list moves on to -2.
                row.OnHoverStart(row.gameObject);
                Assert.Equal(-2f, Wheel());
            }
            finally
            {
                // The tooltip opened by the hovers is hidden before its prefab is destroyed.
                UITooltip.HideTooltip();
                Object.Destroy(tableObject);
                Object.Destroy(prefab);
                EnchantingTableUI.instance = previous;
            }
        }
    }
}
