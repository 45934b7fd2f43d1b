/*
 * Announces each newly earned achievement through a chat-bot relay that is reached by reflection.
 * Initialize looks up the relay's instance field and enum values, then wraps the game's
 * achievement event with a prefix, a postfix and a finalizer. The prefix and finalizer save and
 * restore a per-thread counter, so the postfix skips unsynchronized events and any events nested
 * inside them. The postfix tracks the ids already seen for the current profile, checks the
 * settings and the server connection, and sends an English message. Failures are logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class AchievementAnnouncements
{
    private static PlayerProfile observedProfile;
    /// <summary>
    /// Holds the ids seen for observedProfile and is cleared when the profile changes, so each id
    /// is announced at most once per profile.
    /// </summary>
    private static readonly HashSet<string> ObservedUnlocks = new();
    private static FieldInfo discordInstance;
    private static object chat;
    private static object defaultRoute;
    private static ManualLogSource logger;
    /// <summary>
    /// Depth of unsynchronized achievement events on this thread; while it is nonzero the postfix
    /// stays silent.
    /// </summary>
    [ThreadStatic] private static int suppressedUnlocks;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        // Without the relay nothing is resolved or patched, so the other methods never run.
        if (!DiscordBot.Installed)
            return;
        logger = log;
        discordInstance = AccessTools.Field(DiscordBot.Discord, "instance") ??
            throw new InvalidOperationException("DiscordBot achievement relay API changed.");
        chat = Enum.Parse(DiscordBot.Webhook, "Chat");
        defaultRoute = Enum.Parse(DiscordBot.WebhookRoute, "Default");
        harmony.Patch(AccessTools.Method(typeof(Achievements), "AchievementEvent"),
            prefix: new HarmonyMethod(typeof(AchievementAnnouncements), nameof(BeforeUnlock)),
            postfix: new HarmonyMethod(typeof(AchievementAnnouncements), nameof(AfterUnlock)),
            finalizer: new HarmonyMethod(typeof(AchievementAnnouncements), nameof(AfterUnlockTree)));
    }

    private static void BeforeUnlock(bool synchronize, out int __state)
    {
        // The old count is saved so the finalizer can restore it even if the event throws. The
        // postfix runs before the finalizer, so an unsynchronized call still sees its own
        // increment.
        __state = suppressedUnlocks;
        if (!synchronize)
            suppressedUnlocks++;
    }

    private static void AfterUnlockTree(int __state) => suppressedUnlocks = __state;

    private static void AfterUnlock(Achievement ach)
    {
        if (ach == null)
            return;
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (profile != observedProfile)
        {
            ObservedUnlocks.Clear();
            observedProfile = profile;
        }
        // Add runs first and records the id even when a later check returns. An unlock seen while
        // suppressed or disabled is therefore never announced later.
        if (!ObservedUnlocks.Add(ach.m_id) || suppressedUnlocks != 0 ||
            !Plugin.DiscordAchievements.Value || !Plugin.Ready)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        ZRpc server = ZNet.instance != null ? ZNet.instance.GetServerRPC() : null;
        if (player == null || server == null || !server.IsConnected())
            return;
        try
        {
            object bot = discordInstance.GetValue(null) ??
                throw new InvalidOperationException("DiscordBot is not ready to relay the achievement.");
            string name = English(ach.m_name);
            string requirement = English(ach.m_description);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(requirement))
            {
                throw new InvalidOperationException(
                    "Achievement " + ach.m_id + " has no English name or requirement description.");
            }
            string author = PlainText(player.GetPlayerName());
            string text = author + " earned the achievement \"" + name + "\" [" + requirement + "]";
            DiscordBot.SendMessage.Invoke(bot,
                new object[] { chat, author, DiscordSystemMessages.Box(text), null, defaultRoute });
        }
        catch (Exception exception)
        {
            logger.LogError("Could not announce achievement " + ach.m_id + ": " +
                exception.GetBaseException().Message);
        }
    }

    private static string English(string text)
    {
        if (!EnglishText.TryTranslate(text, out string translated))
            throw new InvalidOperationException("Missing English achievement text: " + text);
        return PlainText(translated);
    }

    /// <summary>
    /// Turns literal backslash-n sequences into spaces and collapses runs of whitespace, so "Kill\n
    /// the boss " becomes "Kill the boss".
    /// </summary>
    private static string PlainText(string text) =>
        System.Text.RegularExpressions.Regex.Replace(
            DiscordSystemMessages.StripTags(text).Replace(@"\n", " "), @"\s+", " ").Trim();
}
