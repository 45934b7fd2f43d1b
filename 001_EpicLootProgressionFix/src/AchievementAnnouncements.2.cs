/*
 * Patches the game's achievement event with a prefix, postfix and finalizer, and posts an English
 * sentence to a DiscordBot chat webhook for each achievement id seen for the first time. Unlocks
 * raised without synchronization are skipped. Initialize resolves DiscordBot's instance field and
 * enum values by reflection once, and the postfix reuses them. The prefix saves a thread-local
 * suppression depth as Harmony state, and the finalizer restores it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Relays native achievement unlocks to the DiscordBot chat webhook,
    // using the English name and description of each achievement.
    internal static class AchievementAnnouncements
    {
        private static FieldInfo discordInstance;
        private static object chat;
        private static object defaultRoute;
        private static ManualLogSource logger;
        /// <summary>
        /// Ids are added before the suppression checks, so an id first seen while suppressed is
        /// never announced later in the process.
        /// </summary>
        private static readonly HashSet<string> ObservedUnlocks = new HashSet<string>();
        /// <summary>
        /// Counts the enclosing unsynchronized achievement calls on this thread; any non-zero value
        /// suppresses announcements.
        /// </summary>
        [ThreadStatic] private static int suppressedUnlocks;

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            // Without DiscordBot nothing is patched, so the reflected fields stay null and the
            // postfix never runs.
            if (!DiscordBot.Installed) return;

            logger = log;
            discordInstance = AccessTools.Field(DiscordBot.Discord, "instance");
            if (discordInstance == null)
                throw new InvalidOperationException("DiscordBot achievement relay API changed.");
            chat = Enum.Parse(DiscordBot.Webhook, "Chat");
            defaultRoute = Enum.Parse(DiscordBot.WebhookRoute, "Default");

            harmony.Patch(
                original: AccessTools.Method(typeof(Achievements), "AchievementEvent"),
                prefix: new HarmonyMethod(typeof(AchievementAnnouncements), nameof(BeforeUnlock)),
                postfix: new HarmonyMethod(typeof(AchievementAnnouncements), nameof(AfterUnlock)),
                finalizer: new HarmonyMethod(typeof(AchievementAnnouncements), nameof(AfterUnlockTree)));
        }

        private static void BeforeUnlock(bool synchronize, out int __state)
        {
            // Example: an outer unsynchronized call saves 0 and raises the count to 1, and a
            // nested call saves 1; each finalizer restores its own saved value, so the count ends
            // back at 0.
            __state = suppressedUnlocks;
            if (!synchronize) ++suppressedUnlocks;
        }

        private static void AfterUnlockTree(int __state)
        {
            // Harmony runs finalizers even when the original method throws, so an exception cannot
            // leave the count raised.
            suppressedUnlocks = __state;
        }

        private static void AfterUnlock(Achievement ach)
        {
            if (ach == null || !ObservedUnlocks.Add(ach.m_id)) return;
            if (suppressedUnlocks != 0 || !Plugin.DiscordAchievements.Value || !Plugin.Ready) return;
            Player player = Player.m_localPlayer;
            ZRpc rpc = ZNet.instance != null ? ZNet.instance.GetServerRPC() : null;
            if (player == null || rpc == null || !rpc.IsConnected()) return;

            try
            {
                object bot = discordInstance.GetValue(null);
                if (bot == null)
                    throw new InvalidOperationException("DiscordBot is not ready to relay the achievement.");

                string localized = English(ach.m_name);
                string requirement = English(ach.m_description);
                if (string.IsNullOrWhiteSpace(localized) || string.IsNullOrWhiteSpace(requirement))
                    throw new InvalidOperationException("Achievement " + ach.m_id + " has no English name or requirement description.");
                string playerName = PlainText(player.GetPlayerName());
                string message = playerName + " earned the achievement \"" +
                                 localized + "\" [" + requirement + "]";

                DiscordBot.SendMessage.Invoke(bot, new object[]
                    { chat, playerName, DiscordSystemMessages.Box(message), null, defaultRoute });
            }
            catch (Exception exception)
            {
                logger.LogError("Could not announce achievement " + ach.m_id + ": " +
                                exception.GetBaseException().Message);
            }
        }

        private static string English(string text)
        {
            // A missing translation throws, and AfterUnlock's handler catches and logs it.
            if (!EnglishText.TryTranslate(text, out string translated))
                throw new InvalidOperationException("Missing English achievement text: " + text);
            return PlainText(translated);
        }

        private static string PlainText(string text)
        {
            // Example: "Kill\\nthe  troll" becomes "Kill the troll" once the escaped newline is
            // replaced and the whitespace runs are collapsed and trimmed.
            text = DiscordSystemMessages.StripTags(text).Replace("\\n", " ");
            return Regex.Replace(text, @"\s+", " ").Trim();
        }
    }
}
