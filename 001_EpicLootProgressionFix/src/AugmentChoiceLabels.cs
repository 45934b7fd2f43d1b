/*
 * Runs after EpicLoot's conversion and sets both the size and the maximum size of the first
 * TextMeshPro label under the button, inactive ones included.
 */
using EpicLoot.Crafting;
using HarmonyLib;
using TMPro;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

// Sets the label of each converted augment choice button to a 16 pt font.
[HarmonyPatch(typeof(AugmentHelper), nameof(AugmentHelper.ConvertLabelToTmp))]
internal static class AugmentChoiceLabels
{
    private static void Postfix(Button button)
    {
        var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        label.fontSizeMax = label.fontSize = 16f;
    }
}
