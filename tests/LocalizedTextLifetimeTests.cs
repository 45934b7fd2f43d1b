/*
 * Checks that Localization.Localize translates both a legacy UI Text and a TextMeshPro label under
 * a panel, while the two private caches that map labels to their keys stay empty; Harmony's
 * Traverse reads those caches. The finally block destroys the panel and both labels.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LocalizedTextLifetimeTests
    {
        [Fact]
        public void LocalizedLabelsAreTranslatedWithoutTheCacheKeepingThemAlive()
        {
            _ = StartedPlugin.Plugin;
            GameObject panel = new GameObject("LabelPanel"), plain = new GameObject("Plain", typeof(Text)), mesh = new GameObject("Mesh", typeof(TextMeshProUGUI));
            try
            {
                plain.transform.SetParent(panel.transform);
                mesh.transform.SetParent(panel.transform);
                (plain.GetComponent<Text>().text, mesh.GetComponent<TextMeshProUGUI>().text) = ("$spiritcaller_wolf", "$spiritcaller_boar");
                // Only the panel is passed in, so the two labels are reached through its child
                // transforms.
                Localization.instance.Localize(panel.transform);
                Assert.Equal(("Spirit Wolf", "Spirit Boar"), (plain.GetComponent<Text>().text, mesh.GetComponent<TextMeshProUGUI>().text));
                Traverse cache = Traverse.Create(Localization.instance);
                // Empty caches mean Localization holds no entry for these components after
                // translating them.
                Assert.Empty(cache.Field<Dictionary<Text, string>>("m_textStrings").Value);
                Assert.Empty(cache.Field<Dictionary<TMP_Text, string>>("m_textMeshStrings").Value);
                // Both labels are also removed from the caches by hand before they are destroyed.
                Localization.instance.RemoveTextFromCache(plain.GetComponent<Text>());
                Localization.instance.RemoveTextFromCache(mesh.GetComponent<TextMeshProUGUI>());
            }
            finally
            {
                foreach (GameObject each in new[] { panel, plain, mesh }) Object.Destroy(each);
            }
        }
    }
}
