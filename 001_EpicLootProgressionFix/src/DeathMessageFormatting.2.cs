/*
 * Patches DiscordBot's death reports at runtime when that plugin is present. A transpiler on its
 * on-death prefix swaps the read of the creature's name field for CreatureName, which returns an
 * English name in italics. A prefix on both quip generators recolors the player name, and a
 * transpiler on the death quip replaces the repeated-character string constructor with Stars.
 * ForDiscord then turns finished text into Discord form, changing the color span to >>name<<
 * markers and dropping italics. Initialize throws if a looked-up DiscordBot method or
 * StarLevelSystem property is missing. DefeatedBossMessages separately blanks the spawn, alert and
 * death messages of bosses whose defeat key is already set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>
    ///     Makes DiscordBot's death reports name the killer in English, color the
    ///     slain player's name, and write long star runs compactly.
    /// </summary>
    static class DeathMessageFormatting
    {
        /// <summary>
        /// ForDiscord's regex matches this exact tag, so changing the color here without changing
        /// the pattern leaves raw color markup in Discord output.
        /// </summary>
        const string PlayerColor = "<color=#FF5555>";

        /// <summary>
        /// Assigned only when StarLevelSystem is installed, and CreatureName reads it only behind
        /// the same Installed check.
        /// </summary>
        static PropertyInfo untranslatedNameOf;
        static ManualLogSource logger;

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            // Without DiscordBot nothing is patched and logger stays null, which is safe because
            // CreatureName is then never called.
            if (!PluginIds.TryGet("RustyMods.DiscordBot", out var plugin))
                return;

            logger = log;
            var discordBot = plugin.Instance.GetType().Assembly;

            var onDeath = AccessTools.Method(discordBot.GetType("DiscordBot.Notices.OnDeath+Player_OnDeath_Patch"), "Prefix");
            var deathQuips = AccessTools.Method(discordBot.GetType("DiscordBot.DeathQuips"), "GenerateDeathQuip");
            var environmentQuips = AccessTools.Method(discordBot.GetType("DiscordBot.DeathQuips"), "GenerateEnvironmentalQuip");

            // All three methods are checked before any Patch call, so a changed API never leaves a
            // partial set of patches applied.
            if (onDeath == null || deathQuips == null || environmentQuips == null)
                throw new InvalidOperationException("DiscordBot death-message API changed.");

            if (StarLevelSystem.Installed)
            {
                untranslatedNameOf = AccessTools.Property(
                    StarLevelSystem.CharacterCacheEntry, "CreatureNameLocalizable"
                );

                if (untranslatedNameOf == null)
                    throw new InvalidOperationException("StarLevelSystem's creature names changed.");
            }

            harmony.Patch(onDeath,
                transpiler: new HarmonyMethod(typeof(DeathMessageFormatting), nameof(UseEnglishCreatureName)));

            var colorThePlayer = new HarmonyMethod(typeof(DeathMessageFormatting), nameof(ColorPlayerName));
            // Only the death quip gets the star transpiler; the environmental quip only gets the
            // color prefix.
            harmony.Patch(deathQuips, prefix: colorThePlayer,
                transpiler: new HarmonyMethod(typeof(DeathMessageFormatting), nameof(UseCompactStars)));
            harmony.Patch(environmentQuips, prefix: colorThePlayer);

            log.LogInfo("DiscordBot death reports name the killer in English.");
        }

        static void ColorPlayerName(ref string playerName)
        {
            // Tags are stripped first so the name carries a single color wrapper, e.g.
            // "<b>Ann</b>" becomes "<color=#FF5555>Ann</color>".
            playerName = PlayerColor + DiscordSystemMessages.StripTags(playerName) + "</color>";
        }

        /// <summary>
        ///     Localizes the text, marks the colored player name with &gt;&gt; &lt;&lt;,
        ///     drops italics and boxes the result for Discord.
        /// </summary>
        internal static string ForDiscord(string content)
        {
            content = Localization.instance.Localize(content);
            // The non-greedy match with Singleline turns each colored span, even one across lines,
            // into its own pair, e.g. "<color=#FF5555>Ann</color> fell" becomes ">>Ann<< fell".
            content = Regex.Replace(content, @"<color=#FF5555>(.*?)</color>", ">>$1<<", RegexOptions.Singleline);

            return DiscordSystemMessages.Box(content.Replace("<i>", "").Replace("</i>", ""));
        }

        // Replaces DiscordBot's read of the creature's name. Names without a known
        // English translation are left as Valheim resolved them.
        static string CreatureName(Character creature)
        {
            // The hover name is what is returned when no English translation applies or the lookup
            // throws.
            var localized = creature.GetHoverName();

            try
            {
                // With StarLevelSystem, use the creature's untranslated key from its cache.
                var untranslated = StarLevelSystem.Installed && StarLevelSystem.CacheEntryOf(creature) is { } entry
                    && untranslatedNameOf.GetValue(entry) is string name
                    ? name
                    : creature.m_name;

                // `Localize` returns its argument unchanged for a missing key. Keep
                // that case untouched rather than mirroring it into English.
                if (Localization.instance.Localize(untranslated) == localized
                    && EnglishText.TryTranslate(untranslated, out var translated))
                    localized = translated;
            }
            catch (Exception error)
            {
                logger.LogError("Could not name the killer in English: " + error.GetBaseException().Message);
            }

            // Whatever name was chosen is stripped of tags and trimmed before the italics are
            // added; ForDiscord removes those italics again.
            return "<i>" + DiscordSystemMessages.StripTags(localized).Trim() + "</i>";
        }

        // Up to four stars are written out; more are written as the count and one star.
        static string Stars(char symbol, int count)
        {
            // Stars('*', 3) gives "***", while Stars('*', 7) gives "7*".
            return count <= 4 ? new string(symbol, count) : count + symbol.ToString();
        }

        static IEnumerable<CodeInstruction> UseEnglishCreatureName(IEnumerable<CodeInstruction> instructions)
        {
            // CreatureName takes the Character that the replaced m_name load consumed and returns
            // a string, so the stack shape the rest of the method sees is unchanged.
            return instructions.CallInstead(
                x => x.LoadsField(AccessTools.Field(typeof(Character), "m_name")),
                AccessTools.Method(typeof(DeathMessageFormatting), nameof(CreatureName)),
                1, "DiscordBot killer-name lookup changed.");
        }

        static IEnumerable<CodeInstruction> UseCompactStars(IEnumerable<CodeInstruction> instructions)
        {
            // Stars takes the same (char, int) arguments as this constructor and returns a string,
            // so a call can stand in for the newobj.
            var constructor = AccessTools.Constructor(typeof(string), new[] { typeof(char), typeof(int) });

            return instructions.CallInstead(
                x => x.opcode == OpCodes.Newobj && Equals(x.operand, constructor),
                AccessTools.Method(typeof(DeathMessageFormatting), nameof(Stars)),
                1, "DiscordBot star formatting changed.");
        }
    }

    /// <summary>
    ///     Keep a defeated boss's spawn, alert and death messages from repeating.
    /// </summary>
    [HarmonyPatch]
    static class DefeatedBossMessages
    {
        /// <summary>
        /// A boss counts as defeated only if its defeat global key is non-empty and already set in
        /// the world; a null character or a missing ZoneSystem gives false.
        /// </summary>
        static bool Defeated(Character boss)
        {
            return boss != null
                && !string.IsNullOrEmpty(boss.m_defeatSetGlobalKey)
                && ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(boss.m_defeatSetGlobalKey);
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Awake))]
        [HarmonyPrefix]
        static void QuietArrival(BaseAI __instance)
        {
            // Clearing the field on this instance alone leaves undefeated bosses of the same kind
            // their messages.
            if (!string.IsNullOrEmpty(__instance.m_spawnMessage)
                && Defeated(__instance.GetComponent<Character>()))
                __instance.m_spawnMessage = "";
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAlerted))]
        [HarmonyPrefix]
        static void QuietAlert(BaseAI __instance, bool alert)
        {
            // Only acts on a change from not alerted to alerted; repeat or cancelling calls are
            // left alone.
            if (alert && !__instance.IsAlerted()
                && !string.IsNullOrEmpty(__instance.m_alertedMessage)
                && Defeated(__instance.GetComponent<Character>()))
                __instance.m_alertedMessage = "";
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPrefix]
        static void QuietDeath(Character __instance)
        {
            var boss = __instance.GetBaseAI();

            // GetBaseAI can be null for characters without AI, which are skipped.
            if (boss != null && !string.IsNullOrEmpty(boss.m_deathMessage)
                && Defeated(__instance))
                boss.m_deathMessage = "";
        }
    }
}
