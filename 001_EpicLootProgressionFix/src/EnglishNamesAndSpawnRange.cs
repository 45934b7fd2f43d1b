/*
 * Uses Harmony to hook the creature spawner and EpicLoot's item naming. The spawner's
 * player-proximity check is redirected so that, below a height limit, its range is never smaller
 * than a shared radius. EnglishItemNames rewrites EpicLoot's name builders so each of their
 * Localize calls goes through EnglishText instead. It also replaces their capitalization with
 * en-US title case, and post-processes display names so names saved in another language are
 * rebuilt in English. EnglishText parses the game's localization CSVs and Jotunn's mod tables
 * once, either after the player spawns or on first use, and keeps per-token caches that the naming
 * code reads.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
    static class EncounterSpawnRange
    {
        /// <summary>
        /// Redirects the call to Player.IsPlayerInRange(Vector3, float) inside UpdateSpawner to
        /// PlayerInRange, passing a count of 1 and a message naming the changed trigger.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(Player), nameof(Player.IsPlayerInRange), new[] { typeof(Vector3), typeof(float) })),
                AccessTools.Method(typeof(EncounterSpawnRange), nameof(PlayerInRange)),
                1,
                "The encounter spawner's proximity trigger changed."
            );

        /// <summary>
        /// Has the same parameters as the static IsPlayerInRange, so the arguments already on the
        /// stack feed it unchanged. Above a height of 3000 the spawner's own range is used as is.
        /// Otherwise the range is raised to SimulationPresets.LocalRadius whenever that is larger,
        /// and is never shrunk.
        /// </summary>
        static bool PlayerInRange(Vector3 point, float nativeRange) =>
            Player.IsPlayerInRange(point, point.y > 3000f ? nativeRange : Mathf.Max(nativeRange, SimulationPresets.LocalRadius));
    }

    static class EnglishItemNames
    {
        /// <summary>
        /// Fixed en-US casing rules, so capitalization does not depend on the player's culture.
        /// </summary>
        static readonly System.Globalization.TextInfo EnglishCase = System.Globalization.CultureInfo.GetCultureInfo("en-US").TextInfo;
        static readonly MethodInfo Localize = AccessTools.Method(typeof(global::Localization), nameof(global::Localization.Localize), new[] { typeof(string) });

        /// <summary>
        /// Maps each MagicItemNames method to patch onto the count that UseEnglish passes to
        /// CallInstead for it. GetNameForItem gets 2 and each of the others gets 1.
        /// </summary>
        static readonly Dictionary<string, int> NameBuilders = new Dictionary<string, int>
        {
            { "GetNameForItem", 2 },
            { "GetPrefix", 1 },
            { "GetSuffix", 1 },
            { "BuildEpicName", 1 },
            { "GetLegendaryName", 1 },
            { "GetTopTierName", 1 },
        };

        /// <summary>
        /// Sets up EnglishText first, so its spawn hook exists before any name is built. It then
        /// attaches UseEnglish as a transpiler to every builder, replaces TranslateAndCapitalize
        /// with a prefix, and adds a postfix to GetDisplayName.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            var type = typeof(EnglishItemNames);
            EnglishText.Initialize(harmony);
            foreach (var builder in NameBuilders.Keys)
                harmony.Patch(AccessTools.Method(typeof(EpicLoot.MagicItemNames), builder), null, null, new HarmonyMethod(type, nameof(UseEnglish)), null, null);

            harmony.Patch(AccessTools.Method(typeof(EpicLoot.MagicItemNames), nameof(EpicLoot.MagicItemNames.TranslateAndCapitalize)), new HarmonyMethod(type, nameof(CapitalizeEnglish)), null, null, null, null);
            harmony.Patch(AccessTools.Method(typeof(EpicLoot.ItemDataExtensions), nameof(EpicLoot.ItemDataExtensions.GetDisplayName)), null, new HarmonyMethod(type, nameof(DisplayLegacyName)), null, null, null);
        }

        /// <summary>
        /// One transpiler serves every builder. __originalMethod selects that builder's count from
        /// NameBuilders, and the builder's name goes into the mismatch message.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> UseEnglish(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
            Transpilers.CallInstead(
                instructions,
                x => x.Calls(Localize),
                AccessTools.Method(typeof(EnglishItemNames), nameof(NameText)),
                NameBuilders[__originalMethod.Name],
                $"EpicLoot's item name builder changed: {__originalMethod.Name}"
            );

        /// <summary>
        /// Takes the place of the instance call Localization.Localize(string). The receiver the
        /// call would have used arrives as the first parameter and is ignored. The translation is
        /// returned even when some tokens were unknown; those tokens stay as their original $key
        /// text.
        /// </summary>
        static string NameText(Localization unused, string text)
        {
            EnglishText.TryTranslate(text, out var english);
            return english;
        }

        /// <summary>
        /// Returning false skips EpicLoot's own TranslateAndCapitalize. For example, if a token's
        /// English text were "bronze axe", the result would be "Bronze Axe". Words that are
        /// entirely upper case are left as they are by ToTitleCase.
        /// </summary>
        static bool CapitalizeEnglish(string baseName, ref string __result)
        {
            __result = EnglishCase.ToTitleCase(NameText(null, baseName));
            return false;
        }

        /// <summary>
        /// Falls back to the "English" entry. Every dictionary built by EnglishText.Translations
        /// has that entry, so the indexer finds it for them.
        /// </summary>
        static string InLanguage(System.Collections.Generic.Dictionary<string, string> translations, string language) =>
            translations.TryGetValue(language, out var text) ? text : translations["English"];

        /// <summary>
        /// Builds an anchored regex from a string.Format pattern. The format is escaped, then the
        /// escaped forms of {0} to {2} are replaced. The baseIndex placeholder becomes the escaped
        /// base name, and the others become lazy groups named part0 to part2. For example, "{0} {1}
        /// {2}" with baseIndex 1 and base "Sword" gives \A(?&lt;part0&gt;.*?)\ Sword\
        /// (?&lt;part2&gt;.*?)\z. A baseIndex of -1 turns every placeholder into a group, and
        /// placeholders from {3} up are left as literal text.
        /// </summary>
        static string Pattern(string format, int baseIndex, string baseName)
        {
            var value = System.Text.RegularExpressions.Regex.Escape(format);
            for (var index = 0; index < 3; index++)
                value = value.Replace(
                    System.Text.RegularExpressions.Regex.Escape("{" + index + "}"),
                    index == baseIndex ? System.Text.RegularExpressions.Regex.Escape(baseName) : "(?<part" + index + ">.*?)"
                );
            return "\\A" + value + "\\z";
        }

        /// <summary>
        /// Re-expresses a prefix or suffix that was wrapped in a localized format token. The part
        /// is matched against that token's format in the given language, and the captured part0 is
        /// placed into the English format. An empty part is returned at once, and a part that does
        /// not match is kept as it was.
        /// </summary>
        static string Rewrap(string part, string formatToken, string language)
        {
            if (part.Length == 0) return part;
            var translations = EnglishText.Translations(formatToken);
            var match = System.Text.RegularExpressions.Regex.Match(part, Pattern(InLanguage(translations, language), -1, ""),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return match.Success ? string.Format(translations["English"], match.Groups["part0"].Value) : part;
        }

        /// <summary>
        /// Matches, at the very start of a name, the unresolved club-skill prefix token either bare
        /// or in brackets (with an optional $). The lookahead requires whitespace or the end after
        /// it, so the following space is not consumed.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex BrokenClubsPrefix =
            new System.Text.RegularExpressions.Regex(@"\A(?:\$mod_epicloot_me_addclubskill_prefix1|\[\$?mod_epicloot_me_addclubskill_prefix1\])(?=\s|\z)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Weakly keyed by the item data, so an entry disappears together with its item.
        /// </summary>
        static readonly ConditionalWeakTable<ItemDrop.ItemData, NameCache> Names = new();

        sealed class NameCache
        {
            /// <summary>
            /// These three values, together with Rarity, record the inputs EnglishName was built
            /// from, and are compared on every call.
            /// </summary>
            internal string SavedName, BaseName, EnglishName;
            internal EpicLoot.ItemRarity Rarity;
        }

        /// <summary>
        /// Postfix on GetDisplayName. It acts only on magic items that have a DisplayName and no
        /// LegendaryID, and only when the result begins with that DisplayName. The leading
        /// DisplayName is swapped for its English rebuild, and whatever the original method added
        /// after it is kept.
        /// </summary>
        static void DisplayLegacyName(ItemDrop.ItemData itemData, ref string __result)
        {
            if (!EpicLoot.EpicLoot.CanBeMagicItem(itemData) || !EpicLoot.ItemDataExtensions.IsMagic(itemData, out var magicItem) || string.IsNullOrEmpty(magicItem.DisplayName) || !string.IsNullOrEmpty(magicItem.LegendaryID) || __result is null || !__result.StartsWith(magicItem.DisplayName, StringComparison.Ordinal)) return;
            var cache = Names.GetValue(itemData, _ => new NameCache());
            // The name is rebuilt only when the saved name, the base item name or the rarity has
            // changed since the cached result was made.
            if (cache.SavedName != magicItem.DisplayName || cache.BaseName != itemData.m_shared.m_name || cache.Rarity != magicItem.Rarity)
            {
                // After the rebuild, a leading unresolved club-skill prefix token is replaced with
                // the English text looked up for the prefix key.
                cache.EnglishName = BrokenClubsPrefix.Replace(LegacyName(itemData, magicItem), _ => NameText(null, "$mod_epicloot_me_addclubsskill_prefix1"));
                cache.SavedName = magicItem.DisplayName;
                cache.BaseName = itemData.m_shared.m_name;
                cache.Rarity = magicItem.Rarity;
            }
            __result = cache.EnglishName + __result.Substring(magicItem.DisplayName.Length);
        }

        /// <summary>
        /// Rebuilds a stored name in English. It finds the language whose format and base name
        /// reproduce the stored name, then refills the English format with the captured pieces. If
        /// no language matches, or the rarity has no format here, the stored name is returned
        /// unchanged.
        /// </summary>
        static string LegacyName(ItemDrop.ItemData itemData, EpicLoot.MagicItem magicItem)
        {
            var format = magicItem.Rarity switch
            {
                EpicLoot.ItemRarity.Magic => "$mod_epicloot_basicmagicnameformat",
                EpicLoot.ItemRarity.Rare => "$mod_epicloot_fullnameformat",
                EpicLoot.ItemRarity.Epic => "$mod_epicloot_epicnameformat",
                EpicLoot.ItemRarity.Legendary => "$mod_epicloot_basiclegendarynameformat",
                EpicLoot.ItemRarity.Mythic => "$mod_epicloot_basicmythicnameformat",
                EpicLoot.ItemRarity.Ancient => "$mod_epicloot_basicancientnameformat",
                _ => null,
            };
            if (format is null) return magicItem.DisplayName;
            // Rare and Epic formats put the base name at {1}, between a prefix and a suffix. The
            // other rarities put it at {0}.
            var baseIndex = magicItem.Rarity == EpicLoot.ItemRarity.Rare || magicItem.Rarity == EpicLoot.ItemRarity.Epic ? 1 : 0;
            var englishBase = EnglishCase.ToTitleCase(NameText(null, itemData.m_shared.m_name));
            var english = NameText(null, format);
            // For base-first formats, a name that already equals the English format applied to the
            // English base is returned without any regex work.
            if (baseIndex == 0 && magicItem.DisplayName == string.Format(english, englishBase)) return magicItem.DisplayName;
            var baseTranslations = EnglishText.Translations(itemData.m_shared.m_name);
            var formatTranslations = EnglishText.Translations(format);
            // Each language the base name is known in is tried with the format from that same
            // language, and the first full match wins.
            foreach (var baseTranslation in baseTranslations)
            {
                var match = System.Text.RegularExpressions.Regex.Match(magicItem.DisplayName, Pattern(InLanguage(formatTranslations, baseTranslation.Key), baseIndex, baseTranslation.Value),
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                if (!match.Success) continue;
                // The slot at baseIndex is forced to the English base. With baseIndex 0, slot 1
                // also holds the base, which is harmless when the format has no {1}.
                var parts = new object[] { match.Groups["part0"].Value, englishBase, match.Groups["part2"].Value };
                parts[baseIndex] = englishBase;
                // Only Rare names carry prefix and suffix wrappers, and these are translated by
                // Rewrap. The parts of an Epic name are copied as captured.
                if (magicItem.Rarity == EpicLoot.ItemRarity.Rare)
                {
                    parts[0] = Rewrap((string)parts[0], "$mod_epicloot_prefixformat", baseTranslation.Key);
                    parts[2] = Rewrap((string)parts[2], "$mod_epicloot_suffixformat", baseTranslation.Key);
                }
                return string.Format(english, parts);
            }
            return magicItem.DisplayName;
        }
    }

    static class EnglishText
    {
        /// <summary>
        /// The merged English table from the game CSVs and Jotunn's English entries. It is built
        /// once by Words.
        /// </summary>
        static Dictionary<string, string> words;
        static GameFiles gameFiles;
        /// <summary>
        /// A token is $ followed by a run of characters other than spaces, brackets, common
        /// punctuation and newlines. Group 1 holds the key without the $.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Word = new System.Text.RegularExpressions.Regex(@"\$([^ (){}\[\]+\-!?/\\&%,.:=<>\n]+)");

        /// <summary>
        /// A static field, read with GetValue(null). If the field is missing, the class fails
        /// during its static setup.
        /// </summary>
        static readonly FieldInfo SettingsField = AccessTools.Field(typeof(global::Localization), "m_localizationSettings")
            ?? throw new InvalidOperationException("Game localization settings changed.");
        /// <summary>
        /// A delegate to the game's private CSV row splitter. It is always invoked on
        /// Localization.instance.
        /// </summary>
        static readonly Func<global::Localization, System.IO.StringReader, System.Collections.Generic.List<System.Collections.Generic.List<string>>> ReadCsv =
            AccessTools.MethodDelegate<Func<global::Localization, System.IO.StringReader, System.Collections.Generic.List<System.Collections.Generic.List<string>>>>(
                AccessTools.Method(typeof(global::Localization), "DoQuoteLineSplit", new[] { typeof(System.IO.StringReader) })
                    ?? throw new InvalidOperationException("Game localization parser changed."));

        // Jotunn exposes its table only through a private field.
        static readonly FieldInfo ModLocalizations = AccessTools.Field(typeof(Jotunn.Managers.LocalizationManager), "Localizations")
            ?? throw new InvalidOperationException("Jotunn localization API changed.");
        /// <summary>
        /// The dictionary's private modification counter. KeptWords compares it to tell whether a
        /// mod table has changed since it was last filtered.
        /// </summary>
        static readonly FieldInfo DictionaryVersion = AccessTools.Field(typeof(Dictionary<string, string>), "_version")
            ?? throw new InvalidOperationException("Dictionary version field changed.");

        /// <summary>
        /// Per-token cache of language to text. Entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> translations = new();

        /// <summary>
        /// For each mod dictionary, holds the subset of its entries whose keys GameFiles keeps,
        /// together with the counter value at the time of filtering.
        /// </summary>
        static readonly ConditionalWeakTable<Dictionary<string, string>, ModWords> modWords = new();

        sealed class ModWords
        {
            internal int Version;
            internal readonly Dictionary<string, string> Last = new(StringComparer.OrdinalIgnoreCase);
        }

        // Game translations are not a changing registry during play.
        sealed class GameFiles
        {
            /// <summary>
            /// A key is kept if it names a non-stackable item found at read time or starts with
            /// mod_epicloot_. Matching ignores case.
            /// </summary>
            internal bool Keeps(string key) => Kept.Contains(key) || key.StartsWith("mod_epicloot_", StringComparison.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> English = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Seeded with "English". Every language column found in a CSV header is added to it.
            /// </summary>
            internal readonly HashSet<string> Languages = new() { "English" };
            internal readonly HashSet<string> Kept = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// For each kept key, its non-blank cells as (language, text) pairs, taken from the
            /// first row with that key in each file.
            /// </summary>
            internal readonly Dictionary<string, List<KeyValuePair<string, string>>> Rows = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs ReadUnderLoadingScreen as a postfix of Game.SpawnPlayer.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony) =>
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.SpawnPlayer)), null, new HarmonyMethod(typeof(EnglishText), nameof(ReadUnderLoadingScreen)), null, null, null);

        /// <summary>
        /// Parses the game files and pre-filters every Jotunn mod table for every known language.
        /// Later Translations calls for kept keys then find the caches already filled. Empty or
        /// missing tables are skipped.
        /// </summary>
        static void ReadUnderLoadingScreen()
        {
            var game = Read();
            foreach (var mod in ((Dictionary<string, Jotunn.Entities.CustomLocalization>)ModLocalizations.GetValue(Jotunn.Managers.LocalizationManager.Instance)).Values)
                foreach (var language in game.Languages)
                {
                    var candidate = language;
                    if (mod.GetTranslations(ref candidate) is Dictionary<string, string> map && map.Count > 0) KeptWords(game, map);
                }
        }

        /// <summary>
        /// Replaces each $key with its English text. An unknown key stays as written and makes the
        /// return value false, and null text is treated as empty. For example, "$a $b" with only a
        /// known gives "&lt;English of a&gt; $b" and returns false.
        /// </summary>
        internal static bool TryTranslate(string text, out string english)
        {
            var known = Words();
            var complete = true;
            english = Word.Replace(text ?? "", match =>
            {
                if (known.TryGetValue(match.Groups[1].Value, out var value)) return value;
                complete = false;
                return match.Value;
            });
            return complete;
        }

        /// <summary>
        /// Returns language to text for one token, built once and cached. "English" holds the
        /// token's full English text from TryTranslate. Kept keys use the pre-read rows and the
        /// full language set. Other keys trigger a CSV scan that also collects the languages.
        /// Jotunn values are then layered on top, so a later mod overwrites an earlier one for the
        /// same language.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, string> Translations(string token)
        {
            if (translations.TryGetValue(token, out var stored)) return stored;
            TryTranslate(token, out var english);
            var result = new System.Collections.Generic.Dictionary<string, string> { ["English"] = english };
            var key = token.TrimStart('$');
            var game = Read();
            HashSet<string> languages;
            if (game.Keeps(key))
            {
                if (game.Rows.TryGetValue(key, out var rows))
                    foreach (var text in rows) result[text.Key] = text.Value;
                languages = game.Languages;
            }
            else
                languages = ReadRows(key, result);

            foreach (var mod in ((Dictionary<string, Jotunn.Entities.CustomLocalization>)ModLocalizations.GetValue(Jotunn.Managers.LocalizationManager.Instance)).Values)
                foreach (var language in languages)
                {
                    var candidate = language;
                    var map = mod.GetTranslations(ref candidate);
                    // Kept keys are looked up in the filtered, versioned copy of each table. Other
                    // keys scan the mod table linearly with case-insensitive comparison. Either
                    // way the value is stored under the candidate string after GetTranslations has
                    // taken it by ref.
                    if (game.Keeps(key) && map is Dictionary<string, string> words)
                    {
                        if (words.Count == 0 || !KeptWords(game, words).Last.TryGetValue(key, out var value))
                            continue;
                        result[candidate] = value;
                        continue;
                    }
                    if (map is null) continue;
                    foreach (var item in map)
                        if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)) result[candidate] = item.Value;
                }

            translations[token] = result;
            return result;
        }

        /// <summary>
        /// Reuses the filtered copy while the dictionary's counter is unchanged, and otherwise
        /// rebuilds it. Remove comes before Add because ConditionalWeakTable.Add throws when the
        /// key is already present.
        /// </summary>
        static ModWords KeptWords(GameFiles files, Dictionary<string, string> map)
        {
            var version = (int)DictionaryVersion.GetValue(map);
            if (modWords.TryGetValue(map, out var cached) && cached.Version == version) return cached;
            cached = new ModWords { Version = version };
            foreach (var item in map)
                if (files.Keeps(item.Key)) cached.Last[item.Key] = item.Value;
            modWords.Remove(map);
            modWords.Add(map, cached);
            return cached;
        }

        /// <summary>
        /// Scans every game CSV for the first row whose key matches case-insensitively. It writes
        /// that row's non-blank cells into result under their header language, and returns all
        /// languages named in the headers. The header is split on plain commas, while the rows go
        /// through the game's parser.
        /// </summary>
        static HashSet<string> ReadRows(string key, Dictionary<string, string> result)
        {
            var languages = new HashSet<string> { "English" };

            foreach (var file in ((LocalizationSettings)SettingsField.GetValue(null)).Localizations)
            {
                if (file == null) continue;
                using var reader = new System.IO.StringReader(file.text);
                var header = reader.ReadLine().Split(',');
                for (var index = 1; index < header.Length; index++) languages.Add(header[index].Trim().Trim('"'));
                foreach (var row in ReadCsv(Localization.instance, reader))
                {
                    if (!string.Equals(row[0], key, StringComparison.OrdinalIgnoreCase)) continue;
                    for (var index = 1; index < header.Length && index < row.Count; index++)
                        if (!string.IsNullOrWhiteSpace(row[index])) result[header[index].Trim().Trim('"')] = row[index].Trim();
                    break;
                }
            }

            return languages;
        }

        /// <summary>
        /// Parses the game files once and stores the result in gameFiles. If the settings are not
        /// loaded yet it throws before storing anything, so the next call tries again. Kept is
        /// filled only from items present in ObjectDB at the moment of the first successful call.
        /// </summary>
        static GameFiles Read()
        {
            if (gameFiles is not null) return gameFiles;
            var settings = (LocalizationSettings)SettingsField.GetValue(null);
            if (settings == null) throw new InvalidOperationException("Game localization is not ready.");
            var result = new GameFiles();
            if (ObjectDB.instance != null)
                foreach (var item in ObjectDB.instance.m_items)
                {
                    var data = (item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null);
                    if (data is { m_maxStackSize: 1 } && !string.IsNullOrEmpty(data.m_name)) result.Kept.Add(data.m_name.TrimStart('$'));
                }
            foreach (var file in settings.Localizations)
            {
                if (file == null) continue;
                using var reader = new System.IO.StringReader(file.text);
                var header = reader.ReadLine().Split(',');
                for (var index = 1; index < header.Length; index++)
                    result.Languages.Add(header[index].Trim().Trim('"'));
                // This is -1 when a file has no English column, and that file then adds no English
                // entries.
                var english = Array.FindIndex(header, name => name.Trim().Trim('"') == "English");
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in ReadCsv(Localization.instance, reader))
                {
                    // Empty keys and rows whose key starts with // are skipped. A later file
                    // overwrites the English text of an earlier one.
                    if (english >= 0 && row.Count > english && row[0].Length != 0 && !row[0].StartsWith("//")) result.English[row[0]] = row[english].Trim();
                    // seen is per file, so only a key's first row in each file adds pairs, while
                    // rows from different files append to the same list.
                    if (!result.Keeps(row[0]) || !seen.Add(row[0])) continue;
                    if (!result.Rows.TryGetValue(row[0], out var translations)) result.Rows[row[0]] = translations = new();
                    for (var index = 1; index < header.Length && index < row.Count; index++)
                        if (!string.IsNullOrWhiteSpace(row[index])) translations.Add(new KeyValuePair<string, string>(header[index].Trim().Trim('"'), row[index].Trim()));
                }
            }
            return gameFiles = result;
        }

        /// <summary>
        /// Writes the English entries of every Jotunn mod straight into Read().English, so words
        /// and GameFiles.English are one dictionary. Mod values override game values for the same
        /// key. Mods registered after the first call are not included.
        /// </summary>
        static Dictionary<string, string> Words()
        {
            if (words is not null) return words;
            var result = Read().English;
            foreach (var mod in ((Dictionary<string, Jotunn.Entities.CustomLocalization>)ModLocalizations.GetValue(Jotunn.Managers.LocalizationManager.Instance)).Values)
            {
                var language = "English";
                if (mod.GetTranslations(ref language) is not Dictionary<string, string> map) continue;
                foreach (var item in map) result[item.Key] = item.Value;
            }
            return words = result;
        }
    }
}
