/*
 * Checks that BetterInventoryGui.PatchArmor writes the armor value with at most two decimals.
 * 12.3456 rounds to 12.35, and a whole 12 shows with no decimal point.
 */
using BetterUI.GameClasses;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ArmorDisplayTests
    {
        [Fact]
        public void InventoryArmorShowsAtMostTwoDecimals()
        {
            _ = StartedPlugin.Plugin;
            GameObject screen = new GameObject("ArmorScreen");
            try
            {
                TMP_Text label = Ui.Child<TextMeshProUGUI>(screen, "Armor");
                BetterInventoryGui.PatchArmor(label, 12.3456f);
                Assert.Equal("12.35", label.text);
                BetterInventoryGui.PatchArmor(label, 12f);
                Assert.Equal("12", label.text);
            }
            finally
            {
                Object.Destroy(screen);
            }
        }
    }
}
