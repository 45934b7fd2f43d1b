/*
 * Builds, once, an English lookup of localisation keys from the English column of each game
 * localisation CSV and from Jotunn's English mod translations, then expands $keys in any text
 * through it. It also gathers, for a single key, its wording in each language named in the CSV
 * headers or supplied by Jotunn, and caches that per key. Both read game and Jotunn internals
 * through reflection resolved when the type loads, so a field or method that can't be found makes
 * the type fail to initialise. No lookup can succeed before the game's localisation settings
 * exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Works out what a localisation key says in English, from the game's own
    // localisation files and any Jotunn mod translation.
    internal static class EnglishText
    {
        /// <summary>
        /// A key is $ followed by characters up to the first space, bracket, brace, operator,
        /// punctuation mark or newline, and group 1 holds the key without the $.
        /// </summary>
        private static readonly Regex Word = new("\\$([^ (){}\\[\\]+\\-!?/\\\\&%,.:=<>\\n]+)");
        /// <summary>
        /// The field is read with a null target, which means it is static.
        /// </summary>
        private static readonly FieldInfo SettingsField = AccessTools.Field(typeof(Localization), "m_localizationSettings")
            ?? throw new InvalidOperationException("Game localization settings changed.");
        /// <summary>
        /// The delegate is open over the instance, so each call passes Localization.instance as the
        /// parser's target.
        /// </summary>
        private static readonly Func<Localization, StringReader, List<List<string>>> ReadCsv =
            AccessTools.MethodDelegate<Func<Localization, StringReader, List<List<string>>>>(
                AccessTools.Method(typeof(Localization), "DoQuoteLineSplit", [typeof(StringReader)])
                    ?? throw new InvalidOperationException("Game localization parser changed."));
        private static readonly FieldInfo ModLocalizations = AccessTools.Field(typeof(LocalizationManager), "Localizations")
            ?? throw new InvalidOperationException("Jotunn localization API changed.");
        /// <summary>
        /// This stays null until the first Words call. After that the same dictionary is returned
        /// for the rest of the session, so translations registered later are not included.
        /// </summary>
        private static Dictionary<string, string> words;

        private static readonly Dictionary<string, Dictionary<string, string>> translations = new();

        internal static bool TryTranslate(string text, out string english)
        {
            var known = Words();
            bool complete = true;
            // Null text is treated as empty. Each known key is replaced by its English text, and
            // an unknown key stays with its $ in place.
            english = Word.Replace(text ?? "", match =>
            {
                if (known.TryGetValue(match.Groups[1].Value, out string value))
                {
                    return value;
                }

                complete = false;
                return match.Value;
            });
            // Returns true when every key was known, which includes text that has no keys at all.
            return complete;
        }

        // The text of a key in every language that has it, cached per key.
        internal static Dictionary<string, string> Translations(string token)
        {
            // The cache is matched case-sensitively on the whole token, even though rows are
            // matched ignoring case.
            if (translations.TryGetValue(token, out var cached))
            {
                return cached;
            }

            // The English entry starts from Words, and an English CSV cell or an English Jotunn
            // translation for the key overwrites it below.
            TryTranslate(token, out string english);
            var candidates = new Dictionary<string, string> { ["English"] = english };
            string key = token.TrimStart('$');
            // Every language named in a CSV header is collected so that Jotunn can be asked about
            // each of them too.
            var languages = new HashSet<string> { "English" };
            foreach (var file in ((LocalizationSettings)SettingsField.GetValue(null)).Localizations)
            {
                if (file == null)
                {
                    continue;
                }

                using var reader = new StringReader(file.text);
                // The first line is the header: column 0 holds keys, and each later column is a
                // language name with its spaces and quotes stripped.
                string[] header = reader.ReadLine().Split(',');
                for (int i = 1; i < header.Length; i++)
                {
                    languages.Add(header[i].Trim().Trim('"'));
                }

                foreach (var row in ReadCsv(Localization.instance, reader))
                {
                    // Only the first matching row in each file counts. Blank cells leave any
                    // earlier value in place, and later files overwrite earlier ones.
                    if (string.Equals(row[0], key, StringComparison.OrdinalIgnoreCase))
                    {
                        for (int i = 1; i < row.Count && i < header.Length; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(row[i]))
                            {
                                candidates[header[i].Trim().Trim('"')] = row[i].Trim();
                            }
                        }
                        break;
                    }
                }
            }

            var resources = ((Dictionary<string, CustomLocalization>)ModLocalizations.GetValue(LocalizationManager.Instance)).Values;
            foreach (var resource in resources)
            {
                foreach (string language in languages)
                {
                    string translationLanguage = language;
                    // GetTranslations may rewrite the language name through the ref parameter, so
                    // the text is stored under the name it returns.
                    var translations = resource.GetTranslations(ref translationLanguage);
                    if (translations == null) continue;
                    foreach (var translation in translations)
                    {
                        if (string.Equals(translation.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            // Mod translations are applied last, so they overwrite CSV wording for
                            // the same language.
                            candidates[translationLanguage] = translation.Value;
                        }
                    }
                }
            }

            return translations[token] = candidates;
        }

        private static Dictionary<string, string> Words()
        {
            if (words != null)
            {
                return words;
            }

            var settings = (LocalizationSettings)SettingsField.GetValue(null);
            if (settings == null)
            {
                // Throwing here without storing anything lets a later call build the dictionary
                // once the settings are set.
                throw new InvalidOperationException("Game localization is not ready.");
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in settings.Localizations)
            {
                if (file == null)
                {
                    continue;
                }

                using var reader = new StringReader(file.text);
                // A file with no English column is skipped entirely.
                int english = Array.FindIndex(reader.ReadLine().Split(','), name => name.Trim().Trim('"') == "English");
                if (english < 0)
                {
                    continue;
                }

                foreach (var row in ReadCsv(Localization.instance, reader))
                {
                    // Rows too short to have an English cell, rows with an empty key, and rows
                    // starting with "//" are ignored.
                    if (row.Count > english && row[0].Length > 0 && !row[0].StartsWith("//"))
                    {
                        result[row[0]] = row[english].Trim();
                    }
                }
            }

            var resources = ((Dictionary<string, CustomLocalization>)ModLocalizations.GetValue(LocalizationManager.Instance)).Values;
            foreach (var resource in resources)
            {
                string language = "English";
                var translations = resource.GetTranslations(ref language);
                if (translations == null) continue;
                foreach (var translation in translations)
                {
                    // Jotunn's English text is added last, so it wins over the game's for the same
                    // key, and keys are compared ignoring case.
                    result[translation.Key] = translation.Value;
                }
            }

            return words = result;
        }
    }
}
