/*
 * Checks that AugmentHelper.ConvertLabelToTmp leaves a TextMeshProUGUI under a button with a
 * legacy Text child. The new label keeps the text and uses font size 16 with a maximum of 16. Each
 * of the two buttons gets its own label and its own conversion.
 */
using EpicLoot.Crafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AugmentChoiceLabelsTests
    {
        [Fact]
        public void ConvertedAugmentChoiceLabelsUseASixteenPointFont()
        {
            _ = StartedPlugin.Plugin;
            GameObject first = new GameObject("Choice1", typeof(Button)), second = new GameObject("Choice2", typeof(Button));
            try
            {
                foreach ((GameObject choice, string text) in new[] { (first, "Damage +5%"), (second, "Attack speed +3%") })
                {
                    GameObject label = new GameObject("Label", typeof(Text));
                    label.transform.SetParent(choice.transform);
                    label.GetComponent<Text>().text = text;
                    AugmentHelper.ConvertLabelToTmp(choice.GetComponent<Button>());
                    // includeInactive is true, so the converted label is found even if it is
                    // inactive.
                    TextMeshProUGUI converted = choice.GetComponentInChildren<TextMeshProUGUI>(true);
                    // fontSizeMax is checked as well, so the label cannot grow above 16 even when
                    // auto-sizing is on.
                    Assert.Equal((text, 16f, 16f), (converted.text, converted.fontSize, converted.fontSizeMax));
                }
            }
            finally
            {
                Object.Destroy(first);
                Object.Destroy(second);
            }
        }
    }
}
