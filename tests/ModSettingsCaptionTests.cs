/*
 * Checks that the quick config broker's corner buttons follow a translation of the
 * "modquickconfig_button" key. A button made before any translation exists shows "Mod Settings"
 * and switches to the translated caption once the word is registered. A button made afterwards
 * starts with the translated caption.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using QuickConfigBroker = global::StarLevelSystem.common.QuickConfigBroker;

namespace EpicLootProgressionFix.Tests
{
    public class ModSettingsCaptionTests
    {
        /// <summary>
        /// Reads the first Text under the button, inactive children included, so a hidden label is
        /// still found.
        /// </summary>
        private static string Caption(GameObject button) => button.GetComponentInChildren<UnityEngine.UI.Text>(true).text;

        [Fact]
        public void TheSettingsButtonsTakeTheTranslatedCaption()
        {
            _ = StartedPlugin.Plugin;
            GameObject launcher = new GameObject("ModQuickConfigLauncher");
            QuickConfigBroker broker = launcher.AddComponent<QuickConfigBroker>();
            try
            {
                // With no translation yet the button keeps its own caption.
                GameObject main = broker.EnsureCornerButton(false);
                Assert.Equal("Mod Settings", Caption(main));
                Localization.instance.AddWord("modquickconfig_button", "Réglages des mods");
                // The existing button is checked right after the translations go through
                // LocalizationManager, so its caption must be refreshed within this step.
                LocalizationManager.Instance.AddTranslations(Localization.instance);
                Assert.Equal("Réglages des mods", Caption(main));
                // A button made later is captioned at once.
                Assert.Equal("Réglages des mods", Caption(broker.EnsureCornerButton(true)));
            }
            finally
            {
                // Puts the language back to English so the added word doesn't carry into other
                // tests.
                Localization.instance.SetupLanguage("English");
                Object.Destroy(broker.mainMenuButton);
                Object.Destroy(broker.pauseButton);
                Object.Destroy(launcher);
            }
        }
    }
}
