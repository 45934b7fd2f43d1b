/*
 * Checks that FastLink's CharacterNames compares and builds keys without regard to case, even
 * under the Turkish culture. The key lowercases both the character name and the server address,
 * and the caller's culture is restored afterwards.
 */
using System.Globalization;
using System.IO;
using FastLink;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FastLinkNameCasingTests
    {
        [Fact]
        public void ServerAndCharacterNamesMatchWhateverTheCulture()
        {
            _ = StartedPlugin.Plugin;
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // In Turkish, "I" lowers to a dotless i; FastLink's names still match.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                // Proves the Turkish rule is in effect, so the asserts below would fail if the
                // names were lowered by culture.
                Assert.NotEqual("island", "ISLAND".ToLower());
                Assert.True(CharacterNames.IsSame("IVAR", "ivar"));
                Assert.True(CharacterNames.IsSame("Ivar", "IVAR"));
                Assert.Equal("ivar@island.example:2456", CharacterNames.Key("IVAR", Definition.Parse("Island:ISLAND.example:2456:")));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
