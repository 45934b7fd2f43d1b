/*
 * Checks that spirit caller summon keys fall back to their English names when the active language
 * has no entry or a blank one, while a real translation still wins. A German CSV is added to the
 * localization settings through a Harmony Traverse on a private field, and the finally block
 * removes it and switches back to English.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonNamesTests
    {
        [Fact]
        public void SpiritSummonsGetEnglishNamesWhereTheLanguageHasNone()
        {
            _ = StartedPlugin.Plugin;
            LocalizationSettings settings = Traverse.Create(typeof(Localization)).Field<LocalizationSettings>("m_localizationSettings").Value;
            // The bjorn entry holds only a space and moose has no row, so both should fall back to
            // English.
            TextAsset german = new TextAsset("key,German\nspiritcaller_wolf,Geisterwolf\nspiritcaller_bjorn, ");
            settings.Localizations.Add(german);
            try
            {
                Localization.instance.SetupLanguage("German");
                Assert.Equal("Geisterwolf", Localization.instance.Localize("$spiritcaller_wolf"));
                Assert.Equal("Spirit Bear", Localization.instance.Localize("$spiritcaller_bjorn"));
                Assert.Equal("Spirit Moose", Localization.instance.Localize("$spiritcaller_moose"));
            }
            finally
            {
                settings.Localizations.Remove(german);
                Localization.instance.SetupLanguage("English");
            }
            // Once English is restored, the wolf key also reads as its English name.
            Assert.Equal("Spirit Wolf", Localization.instance.Localize("$spiritcaller_wolf"));
        }
    }
}
