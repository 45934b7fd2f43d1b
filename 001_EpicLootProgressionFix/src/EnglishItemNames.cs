/*
 * Makes EpicLoot's magic item names come out in English, whatever language the game is set to. New
 * names get English text because each Localize call inside EpicLoot's name builders is swapped for
 * an English lookup, and EpicLoot's base-name capitalisation is replaced outright. Names already
 * saved on items are handled after GetDisplayName. The saved name is matched against the name
 * format of each language its base name is known in, and the matched parts are put back together
 * in the English format. Results are cached per item and reused until the saved name, base item
 * name or rarity changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using EpicLoot;
using HarmonyLib;
using static ItemDrop;
using Jotunn.Managers;

namespace EpicLootProgressionFix
{
    internal static class EnglishItemNames
    {
        /// <summary>
        /// A fixed en-US TextInfo keeps title-casing from following the culture of the machine the
        /// game runs on.
        /// </summary>
        private static readonly TextInfo EnglishCase = CultureInfo.GetCultureInfo("en-US").TextInfo;

        /// <summary>
        /// This is the single-string Localize overload, and only calls to this exact overload are
        /// redirected in the builders.
        /// </summary>
        private static readonly MethodInfo Localize = AccessTools.Method(
            typeof(Localization), nameof(Localization.Localize), [typeof(string)]);

        /// <summary>
        /// The table holds its items weakly, so a cached name goes away with its item and nothing
        /// here keeps items alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemData, NameCache> Names = new();

        // Number of Localization calls each name builder makes.
        private static readonly Dictionary<string, int> NameBuilders = new()
        {
            ["GetNameForItem"] = 2,
            ["GetPrefix"] = 1,
            ["GetSuffix"] = 1,
            ["BuildEpicName"] = 1,
            ["GetLegendaryName"] = 1,
            ["GetTopTierName"] = 1,
        };

        internal static void Initialize(Harmony harmony)
        {
            var patches = typeof(EnglishItemNames);
            foreach (string builder in NameBuilders.Keys)
            {
                // Every builder gets the same transpiler, and UseEnglish looks up that builder's
                // expected call count by the patched method's name.
                harmony.Patch(
                    original: AccessTools.Method(typeof(MagicItemNames), builder),
                    transpiler: new HarmonyMethod(patches, nameof(UseEnglish)));
            }

            harmony.Patch(
                original: AccessTools.Method(typeof(MagicItemNames), nameof(MagicItemNames.TranslateAndCapitalize)),
                prefix: new HarmonyMethod(patches, nameof(CapitalizeEnglish)));

            harmony.Patch(
                original: AccessTools.Method(typeof(ItemDataExtensions), nameof(ItemDataExtensions.GetDisplayName)),
                postfix: new HarmonyMethod(patches, nameof(DisplayLegacyName)));
        }

        // EpicLoot assembles these names out of Localization calls whose argument order and
        // capitalisation depend on the active language.
        // Answer each call with the English text instead, whatever the UI language.
        private static IEnumerable<CodeInstruction> UseEnglish(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Each matching call is redirected to NameText, whose first parameter receives the
            // Localization instance the call was made on. The expected count from NameBuilders and
            // a message naming the builder are passed along with it.
            return Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(Localize),
                AccessTools.Method(typeof(EnglishItemNames), nameof(NameText)),
                NameBuilders[__originalMethod.Name],
                "EpicLoot's item name builder changed: " + __originalMethod.Name);
        }

        private static string NameText(Localization unused, string text)
        {
            // The success flag is ignored, so any key with no English text stays in the result in
            // its raw $ form.
            EnglishText.TryTranslate(text, out string english);
            return english;
        }

        /// <summary>
        /// ToTitleCase leaves words written entirely in capitals as they are.
        /// </summary>
        private static bool CapitalizeEnglish(string baseName, ref string __result)
        {
            // Every word is capitalised, including linking words.
            __result = EnglishCase.ToTitleCase(NameText(null, baseName));
            // Returning false skips EpicLoot's own TranslateAndCapitalize, so only the English
            // result is used.
            return false;
        }

        private static string InLanguage(Dictionary<string, string> translations, string language)
        {
            // If the language has no entry, this falls back to the English one, which Translations
            // always includes.
            return translations.TryGetValue(language, out string found) ? found : translations["English"];
        }

        // Apply the translated format the same way EpicLoot does, but leave the capture for
        // the placeholder currently being replaced by the base name.
        private static string Pattern(string format, int baseIndex, string baseName)
        {
            // Escaping the whole format first turns each placeholder into its escaped form, so
            // "{1}" becomes "\{1}", which is what the Replace below looks for.
            string pattern = Regex.Escape(format);
            // Only placeholders {0} to {2} are handled, and any higher placeholder stays literal
            // text in the pattern.
            for (int i = 0; i < 3; i++)
            {
                // For example, format "{0} {1} {2}" with baseIndex 1 and base name "Axe" gives
                // (?<part0>.*?)\ Axe\ (?<part2>.*?), which captures what comes before and after
                // the fixed base name. A baseIndex of -1 turns every placeholder into a capture.
                pattern = pattern.Replace(Regex.Escape("{" + i + "}"),
                    i == baseIndex ? Regex.Escape(baseName) : "(?<part" + i + ">.*?)");
            }

            // The anchors force the lazy captures to cover the whole name, so they cannot match an
            // empty string instead.
            return "\\A" + pattern + "\\z";
        }

        // $mod_epicloot_{prefix,suffix} are sentences with literal "{0}" placeholders.
        // Take the part out of the given language's wording and wrap it in the English one.
        private static string Rewrap(string part, string formatToken, string language)
        {
            // An empty part, meaning the name had no prefix or suffix, is returned without any
            // lookup.
            if (part.Length == 0)
            {
                return part;
            }

            var translations = EnglishText.Translations(formatToken);
            // Index -1 means there is no base-name slot, so the wording's "{0}" becomes the part0
            // capture.
            var match = Regex.Match(part, Pattern(InLanguage(translations, language), -1, ""),
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                // A part that doesn't fit the wording is kept as it stands, in the saved language.
                return part;
            }

            // For example, with a wording "A {0} B" and a part "A x B", part0 is "x", and "x" is
            // then placed into the English wording.
            return string.Format(translations["English"], match.Groups["part0"].Value);
        }

        private static void DisplayLegacyName(ItemData itemData, ref string __result)
        {
            // Items with no saved name, items with a LegendaryID, and display names that don't
            // begin with the saved name are left as EpicLoot produced them.
            if (!EpicLoot.EpicLoot.CanBeMagicItem(itemData) ||
                !itemData.IsMagic(out var magicItem) ||
                string.IsNullOrEmpty(magicItem.DisplayName) ||
                !string.IsNullOrEmpty(magicItem.LegendaryID) ||
                __result == null ||
                !__result.StartsWith(magicItem.DisplayName, StringComparison.Ordinal))
            {
                return;
            }

            // Work the English name out again only when the saved name, base name or rarity changed.
            var names = Names.GetValue(itemData, _ => new NameCache());
            // A new cache entry has a null SavedName, which never equals the non-empty
            // DisplayName, so the first call for an item always works the name out.
            if (names.SavedName != magicItem.DisplayName ||
                names.BaseName != itemData.m_shared.m_name ||
                names.Rarity != magicItem.Rarity)
            {
                names.EnglishName = LegacyName(itemData, magicItem);
                names.SavedName = magicItem.DisplayName;
                names.BaseName = itemData.m_shared.m_name;
                names.Rarity = magicItem.Rarity;
            }

            // Whatever follows the saved name is kept as it is.
            __result = names.EnglishName + __result.Substring(magicItem.DisplayName.Length);
        }

        private static string LegacyName(ItemData itemData, MagicItem magicItem)
        {
            // An unknown rarity is left untouched rather than guessed.
            string format;
            // This is the position of the base-name placeholder in the format: Rare and Epic
            // formats put it at {1}, the others at {0}.
            int baseIndex = 0;
            switch (magicItem.Rarity)
            {
                case ItemRarity.Magic: format = "$mod_epicloot_basicmagicnameformat"; break;
                case ItemRarity.Rare: format = "$mod_epicloot_fullnameformat"; baseIndex = 1; break;
                case ItemRarity.Epic: format = "$mod_epicloot_epicnameformat"; baseIndex = 1; break;
                case ItemRarity.Legendary: format = "$mod_epicloot_basiclegendarynameformat"; break;
                case ItemRarity.Mythic: format = "$mod_epicloot_basicmythicnameformat"; break;
                case ItemRarity.Ancient: format = "$mod_epicloot_basicancientnameformat"; break;
                default: return magicItem.DisplayName;
            }

            // The English base name is title-cased the same way CapitalizeEnglish does it for new
            // names.
            string baseName = EnglishCase.ToTitleCase(NameText(null, itemData.m_shared.m_name));
            string englishFormat = NameText(null, format);
            // A name that already reads exactly as the English rendering is kept as it is.
            if (baseIndex == 0 && magicItem.DisplayName == string.Format(englishFormat, baseName))
            {
                return magicItem.DisplayName;
            }

            var baseNames = EnglishText.Translations(itemData.m_shared.m_name);
            var formats = EnglishText.Translations(format);
            // Each entry pairs a language with the base name in that language. The first language,
            // in dictionary order, whose format and base name reproduce the saved name decides how
            // the name is split.
            foreach (var baseEntry in baseNames)
            {
                // Matching ignores case, so a base name saved with different capitals still
                // matches.
                var match = Regex.Match(magicItem.DisplayName,
                    Pattern(InLanguage(formats, baseEntry.Key), baseIndex, baseEntry.Value),
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                {
                    // A group that the format doesn't contain comes back as an empty string.
                    object[] parts =
                    {
                        match.Groups["part0"].Value, baseName, match.Groups["part2"].Value,
                    };
                    // When baseIndex is 0, this puts the base name in slot 0 too, replacing part0,
                    // which that pattern never captures.
                    parts[baseIndex] = baseName;
                    if (magicItem.Rarity == ItemRarity.Rare)
                    {
                        // A Rare name's prefix and suffix are phrases built from their own
                        // formats, so each one is rewrapped from the matched language's wording
                        // into English.
                        parts[0] = Rewrap((string)parts[0], "$mod_epicloot_prefixformat", baseEntry.Key);
                        parts[2] = Rewrap((string)parts[2], "$mod_epicloot_suffixformat", baseEntry.Key);
                    }
                    return string.Format(englishFormat, parts);
                }
            }

            // If no language's format reproduces the saved name, the saved name is kept.
            return magicItem.DisplayName;
        }

        // The last English name worked out for an item, with the data it came from.
        private sealed class NameCache
        {
            /// <summary>
            /// This is the DisplayName that EnglishName was worked out from; it is compared on
            /// every call to decide whether to rebuild.
            /// </summary>
            internal string SavedName;
            internal string BaseName;
            internal string EnglishName;
            internal ItemRarity Rarity;
        }
    }
}
