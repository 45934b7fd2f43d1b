/*
 * When DiscordBot is installed, rewrites its death reporting with Harmony: the killer-name lookup
 * inside its death-notice prefix, its creature quip and its environmental quip. Initialize finds
 * every DiscordBot member by reflection and throws when one is gone. It also fills the static
 * logger, quip folder and name accessor that the patched methods later read, so it must run before
 * any death is reported. Player names are wrapped in a colour run on their way into the quips, and
 * ForDiscord turns that run into >>name<< markers when the notice is posted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Makes DiscordBot's death messages name the killer in English, set the player's name apart and keep star runs short.
static class DeathMessageFormatting
{
    static readonly System.Random random = new();
    /// <summary>
    /// Must match the literal in ForDiscord's pattern; if the two differ, player names lose their
    /// &gt;&gt;name&lt;&lt; markers.
    /// </summary>
    const string PlayerColor = "<color=#FF5555>";
    static PropertyInfo? untranslatedNameOf;
    static ManualLogSource logger = null!;
    static string quipsDirectory = null!;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        // Without DiscordBot nothing is patched and the static fields stay unset; only the patched
        // methods read them.
        if (!PluginIds.TryGet("RustyMods.DiscordBot", out var discordBot)) return;

        logger = log;
        var assembly = discordBot.Instance.GetType().Assembly;

        var deathNotice = AccessTools.Method(assembly.GetType("DiscordBot.Notices.OnDeath+Player_OnDeath_Patch"), "Prefix")!;
        var quip = AccessTools.Method(assembly.GetType("DiscordBot.DeathQuips"), "GenerateDeathQuip")!;
        var environmental = AccessTools.Method(assembly.GetType("DiscordBot.DeathQuips"), "GenerateEnvironmentalQuip")!;
        if (deathNotice is null || quip is null || environmental is null)
            throw new InvalidOperationException("DiscordBot death-message API changed.");

        // StarLevelSystem keeps the creature's untranslated name in its cache.
        if (StarLevelSystem.Installed)
        {
            untranslatedNameOf = AccessTools.Property(StarLevelSystem.CharacterCacheEntry!, "CreatureNameLocalizable")!;
            if (untranslatedNameOf is null) throw new InvalidOperationException("StarLevelSystem's creature names changed.");
        }

        harmony.Patch(deathNotice, transpiler: new HarmonyMethod(typeof(DeathMessageFormatting), nameof(UseEnglishCreatureName)));
        var coloredName = new HarmonyMethod(typeof(DeathMessageFormatting), nameof(ColorPlayerName));
        // Harmony binds the prefix's ref playerName to the patched method's parameter by name, so
        // both quip methods must keep a parameter called playerName.
        harmony.Patch(quip, prefix: coloredName, transpiler: new HarmonyMethod(typeof(DeathMessageFormatting), nameof(UseCompactStars)));

        // Both the static field and its Path member belong to DiscordBot, so they are reached by
        // reflection; a gap anywhere ends in the exception below.
        var directory = AccessTools.Field(assembly.GetType("DiscordBot.DiscordBotPlugin"), "directory")?.GetValue(null);
        var discordBotConfiguration = (directory?.GetType().GetField("Path")?.GetValue(directory) as string)
                                     ?? throw new InvalidOperationException("DiscordBot's configuration folder changed.");
        quipsDirectory = Path.Combine(discordBotConfiguration, "Quips");

        // The postfix sees DiscordBot's finished joke in __result and replaces it only when it can
        // name the creature; otherwise the original stands.
        harmony.Patch(environmental, prefix: coloredName, postfix: new HarmonyMethod(typeof(DeathMessageFormatting), nameof(NameCulprit)));

        log.LogInfo("DiscordBot death reports name the killer in English.");
    }

    // The player's name, stripped of its own tags, is wrapped in its own colour run so ForDiscord can find it.
    static void ColorPlayerName(ref string playerName)
    {
        playerName = PlayerColor + DiscordSystemMessages.StripTags(playerName) + "</color>";
    }

    // Converts a death notice into the text posted to the Discord channel.
    internal static string ForDiscord(string content)
    {
        // Keep the red player name distinguishable without asking every Discord user to distinguish colours.
        content = Regex.Replace(Localization.instance.Localize(content), "<color=#FF5555>(.*?)</color>", ">>$1<<", RegexOptions.Singleline);
        // The lazy, single-line pattern turns each coloured run into its own marker pair, even
        // across line breaks. The italic tags that CreatureName and PrefabName add are dropped
        // before the text is boxed.
        return DiscordSystemMessages.Box(content.Replace("<i>", "").Replace("</i>", ""));
    }

    /// <summary>
    /// Called in place of DiscordBot's read of Character.m_name, so it receives the character whose
    /// field was read and must return a string. The result is always tag-stripped, trimmed and
    /// italic; if the English lookup throws, the hover name is used.
    /// </summary>
    static string CreatureName(Character creature)
    {
        var name = creature.GetHoverName();
        try
        {
            // Prefer the untranslated English name StarLevelSystem already keeps.
            var entry = StarLevelSystem.Installed ? StarLevelSystem.CacheEntryOf(creature) : null;
            var key = (entry != null ? untranslatedNameOf.GetValue(entry) as string : null) ?? creature.m_name;
            // The translation replaces the hover name only when the key localizes to exactly that
            // name, so a creature whose hover name differs from its localized key keeps it.
            if (Localization.instance.Localize(key) == name && EnglishText.TryTranslate(key, out var english)) name = english;
        }
        catch (Exception exception) { logger.LogError("Could not name the killer in English: " + exception.GetBaseException().Message); }
        return "<i>" + DiscordSystemMessages.StripTags(name).Trim() + "</i>";
    }

    // A four-star creature is kept as it always was; from the fifth star the count replaces the run.
    static string Stars(char symbol, int count) => count <= 4 ? new string(symbol, count) : count + symbol.ToString();

    /// <summary>
    /// Only burning and poisoning deaths are touched. For any other hit type, or with no culprit,
    /// no usable joke file or no nameable creature, DiscordBot's own joke stays. {level} gets one
    /// star per level above one: level 1 gives nothing, level 3 gives " ★★" and level 7 gives " 6★"
    /// through Stars.
    /// </summary>
    static void NameCulprit(string playerName, HitData.HitType hitType, ref string __result)
    {
        switch (hitType)
        {
            case HitData.HitType.Burning: case HitData.HitType.Poisoned:
                var culprit = DeathAttribution.FatalCulprit(Player.m_localPlayer);
                if (culprit == null) return;
                var file = Path.Combine(quipsDirectory, hitType == HitData.HitType.Burning ? "BurningCreature.txt" : "PoisonedCreature.txt");
                try
                {
                    var jokes = File.Exists(file) ? File.ReadAllLines(file).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray() : null;
                    if (jokes == null || jokes.Length == 0)
                    {
                        logger.LogWarning("No death jokes naming the creature in " + file + "; DiscordBot's own joke is used.");
                        break;
                    }
                    // A loaded attacker gives its live name and level; once it is gone, the
                    // culprit's recorded prefab and level are used instead.
                    var attacker = ZNetScene.instance?.FindInstance(culprit.Id)?.GetComponent<Character>();
                    var name = attacker != null ? CreatureName(attacker) : PrefabName(culprit.Prefab);
                    if (name == null) break;
                    var level = attacker != null ? attacker.GetLevel() : culprit.Level;
                    __result = jokes[random.Next(jokes.Length)].Replace("{player}", playerName).Replace("{creature}", name)
                        .Replace("{level}", level > 1 ? " " + Stars('★', level - 1) : "");
                }
                catch (Exception exception) { logger.LogError("Could not name the creature behind a fatal burn or poison: " + exception.GetBaseException().Message); }
                break;
        }
    }

    // The creature prefab's name, in English where a translation is known.
    static string? PrefabName(int prefab)
    {
        // Returns null when the prefab is unknown or has no Character, and the caller then keeps
        // DiscordBot's joke.
        var creature = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Character>();
        if (creature == null) return null;
        return "<i>" + DiscordSystemMessages.StripTags(EnglishText.TryTranslate(creature.m_name, out var english)
            ? english : Localization.instance.Localize(creature.m_name)).Trim() + "</i>";
    }

    // Only DiscordBot's killer-name lookup is changed; the server name and the player's own name are untouched.
    static IEnumerable<CodeInstruction> UseEnglishCreatureName(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, x => x.LoadsField(AccessTools.Field(typeof(Character), nameof(Character.m_name))),
            AccessTools.Method(typeof(DeathMessageFormatting), nameof(CreatureName))!, 1, "DiscordBot killer-name lookup changed.");

    /// <summary>
    /// DiscordBot's new string(char, int) leaves the same two arguments on the stack that Stars
    /// takes, so the call swaps in directly: 3 gives "★★★" and 7 gives "7★".
    /// </summary>
    static IEnumerable<CodeInstruction> UseCompactStars(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            x => x.opcode == OpCodes.Newobj && Equals(x.operand, AccessTools.Constructor(typeof(string), new Type[] { typeof(char), typeof(int) })),
            AccessTools.Method(typeof(DeathMessageFormatting), nameof(Stars))!, 1, "DiscordBot star formatting changed.");
}
