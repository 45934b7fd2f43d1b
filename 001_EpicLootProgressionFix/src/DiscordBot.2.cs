/*
 * Looks up DiscordBot's Discord class, its two webhook enums, and its five-argument SendMessage
 * once, in the static constructor. If the plugin is absent every field stays null and Installed is
 * false. If it is present but any lookup fails or either type is not an enum, the static
 * constructor throws, which surfaces as a TypeInitializationException on first use of this class.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>Install-gated access for DiscordBot, including its exact runtime names.</summary>
    static class DiscordBot
    {
        internal static readonly Type Discord, Webhook, WebhookRoute;
        internal static readonly MethodInfo SendMessage;

        static DiscordBot()
        {
            if (!PluginIds.TryGet("RustyMods.DiscordBot", out var plugin))
                return;

            var assembly = plugin.Instance.GetType().Assembly;
            var discord = assembly.GetType("DiscordBot.Discord");

            Webhook = assembly.GetType("DiscordBot.Webhook");
            WebhookRoute = assembly.GetType("DiscordBot.WebhookRoute");
            SendMessage = Webhook == null || WebhookRoute == null ? null : AccessTools.Method(discord,
                "SendMessage", new[] { Webhook, typeof(string), typeof(string), typeof(System.Collections.Generic.List<string>), WebhookRoute }
            );

            if (SendMessage == null || !Webhook.IsEnum || !WebhookRoute.IsEnum)
                throw new InvalidOperationException("DiscordBot's webhook messages changed.");

            // Discord is assigned only after every check passes, and Installed tests Discord
            // alone.
            Discord = discord;
        }

        internal static bool Installed => Discord != null;
    }
}
