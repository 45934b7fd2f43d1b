/*
 * Checks how EnchantingTableUI.Setup fits the tab labels. Each label is sized to the part of its
 * button inside the tab bar, and all labels share one font size set by the tightest one. The size
 * goes back to 16 when every button fits.
 */
using System.Linq;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingTabLabelsTests
    {
        [Fact]
        public void TabLabelsShrinkTogetherToFitTheVisiblePartOfTheirButtons()
        {
            _ = StartedPlugin.Plugin;
            EnchantingTableUI previous = EnchantingTableUI.instance;
            GameObject tableObject = new GameObject("TabLabelsTable"), source = new GameObject("TabLabelsSource");
            try
            {
                EnchantingTableUI table = tableObject.AddComponent<EnchantingTableUI>();
                table.TabHandler = new GameObject("Tabs", typeof(RectTransform)).AddComponent<TabHandler>();
                table.TabHandler.transform.SetParent(tableObject.transform);
                RectTransform bar = (RectTransform)table.TabHandler.transform;
                // Two 100-wide tab buttons, centred at -100 and 120.
                TextMeshProUGUI[] labels = new[] { (-100f, "Enchant"), (120f, "Disenchant") }.Select(tab =>
                {
                    // Each tab is a 100-wide button at the given x with its label in a child,
                    // added to m_tabs so Setup lays it out.
                    GameObject button = new GameObject(tab.Item2, typeof(RectTransform)), text = new GameObject("Text", typeof(RectTransform));
                    button.transform.SetParent(bar);
                    button.transform.localPosition = new Vector3(tab.Item1, 0f, 0f);
                    ((RectTransform)button.transform).sizeDelta = new Vector2(100f, 40f);
                    text.transform.SetParent(button.transform);
                    TextMeshProUGUI label = text.AddComponent<TextMeshProUGUI>();
                    label.text = tab.Item2;
                    table.TabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button.AddComponent<Button>() });
                    return label;
                }).ToArray();
                // A 300-wide bar cuts the second button at 150: its label has 2 × (30 − 4) = 52 of the 80 it needs at 16.
                bar.sizeDelta = new Vector2(300f, 40f);
                table.Setup(source.AddComponent<EnchantingTable>());
                // Both labels get 10.25, below the 10.4 that 16 × 52 / 80 would give, even though
                // the first button lies wholly inside the bar.
                Assert.Equal(new[] { 10.25f, 10.25f }, labels.Select(label => label.fontSize));
                // The height of 22 is the same in the cut and uncut cases.
                Assert.Equal(new Vector2(52f, 22f), labels[1].rectTransform.sizeDelta);
                // A bar wide enough for both buttons leaves the labels at full size.
                bar.sizeDelta = new Vector2(600f, 40f);
                // Setup reruns the fitting for the wider bar.
                table.Setup(table.SourceTable);
                Assert.Equal(new[] { 16f, 16f }, labels.Select(label => label.fontSize));
                // Uncut, the label is 92 wide: the 100-wide button less 4 on each side, the same
                // inset as above.
                Assert.Equal(new Vector2(92f, 22f), labels[1].rectTransform.sizeDelta);
            }
            finally
            {
                Object.Destroy(tableObject);
                Object.Destroy(source);
                EnchantingTableUI.instance = previous;
            }
        }
    }
}
