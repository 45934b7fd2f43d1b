/*
 * Runs after the table UI's Setup. It first forces the tab bar's layout so its bounds are current.
 * For each tab, it anchors the label at the bottom centre of the button and sizes it to the part
 * of the button that lies inside the bar. It measures the label at MaxSize and records the scale
 * needed to fit. Finally, every label gets the smallest of those sizes, rounded down to a quarter
 * point and never below MinSize.
 */
using static TMPro.TextAlignmentOptions;

namespace EpicLootProgressionFix;

/// <summary>
/// Fits each tab label to the bottom of its button, inside the visible part of the tab bar, and
/// shrinks all labels to one common font size when any of them is too wide.
/// </summary>
[HarmonyPatch(typeof(EnchantingTableUI), nameof(EnchantingTableUI.Setup))]
internal static class EnchantingTabLabels
{
    const float MaxSize = 16, MinSize = 10, Height = 22, Bottom = 4, SideMargin = 4;

    static void Postfix(EnchantingTableUI __instance)
    {
        var rect = (RectTransform)__instance.TabHandler.transform;
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        var labels = new List<TextMeshProUGUI>();
        var size = MaxSize;
        foreach (var tab in __instance.TabHandler.m_tabs)
        {
            if (tab.m_button == null) continue;
            var label = tab.m_button.transform.Find("Text")?.GetComponent<TextMeshProUGUI>();
            if (label == null) continue;
            var button = (RectTransform)tab.m_button.transform;
            // corners[0] and corners[2] are the bar's bottom-left and top-right world corners;
            // converted into button space, they clip the button to the bar.
            var left = Mathf.Max(button.rect.xMin, button.InverseTransformPoint(corners[0]).x);
            var right = Mathf.Min(button.rect.xMax, button.InverseTransformPoint(corners[2]).x);
            // The width is symmetric about the button centre. For a button spanning -50 to 50 that
            // the bar cuts at 40, the halves are 50 and 40, so the width is 2 × (40 − 4) = 72.
            var width = 2 * (Mathf.Min(button.rect.center.x - left, right - button.rect.center.x) -
                SideMargin);
            var textRect = label.rectTransform;
            textRect.anchorMin = textRect.anchorMax = new(0.5f, 0);
            textRect.pivot = new(0.5f, 0);
            textRect.anchoredPosition = new(0, Bottom);
            textRect.sizeDelta = new(width, Height);
            label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = Center;
            label.fontSize = MaxSize;
            var needed = label.GetPreferredValues(label.text).x;
            // For example, a width of 72 and a needed width of 96 give 16 × 72 / 96 = 12.
            if (needed > width) size = Mathf.Min(size, MaxSize * width / needed);
            labels.Add(label);
        }
        // Rounds down to a quarter point, so 12.3 becomes 12.25.
        size = Mathf.Max(MinSize, Mathf.Floor(size * 4) / 4);
        foreach (var label in labels) label.fontSize = size;
    }
}
