/*
 * Checks that the sacrifice panel's category dropdown lists only the carried inventory.
 */
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CarriedSacrificeCategoriesTests
    {
        [Fact]
        public void SacrificePanelOffersOnlyTheCarriedItems()
        {
            _ = StartedPlugin.Plugin;
            GameObject panel = new GameObject("SacrificePanel");
            try
            {
                panel.AddComponent<SacrificeUI>();
                TMP_Dropdown categories = panel.GetComponent<TMP_Dropdown>();
                // Only one option is expected, and its text must read Inventory.
                Assert.Equal(new[] { "Inventory" }, categories.options.ConvertAll(option => option.text));
            }
            finally
            {
                Object.Destroy(panel);
            }
        }
    }
}
