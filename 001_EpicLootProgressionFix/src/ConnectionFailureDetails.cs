/*
 * Appends a failure reason below a blank line in a connection dialogue and enlarges the dialogue
 * to fit it. Setting plainText turns off rich text, so tags in the reason show literally.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    static class ConnectionFailureDetails
    {
        internal static void Append(TMP_Text text, string reason, bool plainText = false)
        {
            if (plainText)
                text.richText = false;
            text.text = $"{text.text.TrimEnd()}\n\n{reason}";

            var label = text.rectTransform;
            var panel = (RectTransform)label.parent;
            var button = (RectTransform)panel.GetComponentInChildren<Button>(true).transform;
            const float targetWidth = 600f;
            // The panel widens to at least 600 and grows in height by however much the 18-point
            // text exceeds the label. For example, a 450-wide panel grows by 150, and the text is
            // measured at the label width plus 150. The button moves down by half of the height
            // growth.
            var widthGrowth = Mathf.Max(0f, targetWidth - panel.sizeDelta.x);
            text.enableAutoSizing = false;
            text.fontSize = 18f;
            var textHeight = text.GetPreferredValues(text.text, label.rect.width + widthGrowth, 0f).y;
            var heightGrowth = Mathf.Max(0f, textHeight - label.rect.height);
            panel.sizeDelta += new Vector2(widthGrowth, heightGrowth);
            label.sizeDelta += new Vector2(0f, heightGrowth);
            button.anchoredPosition -= new Vector2(0f, heightGrowth / 2f);
        }
    }
}
