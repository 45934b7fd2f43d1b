/*
 * Looks up the chat-bridge plugin's assembly and caches the types and the SendMessage method that
 * other patches need. Discord is assigned last, so Installed is true only when every lookup
 * matched; a mismatch throws and leaves Installed false, though earlier fields may already be set.
 */
using System;
using System.Net.WebSockets;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EpicLootProgressionFix;

internal static class DiscordBot
{
    internal static Type Discord;
    internal static Type Webhook;
    internal static Type WebhookRoute;
    internal static Type Screenshot;
    internal static Type Gateway;
    internal static MethodInfo SendMessage;

    internal static bool Installed => Discord != null;

    internal static void Initialize()
    {
        // Without the plugin, every field stays null.
        if (!PluginIds.TryGet("RustyMods.DiscordBot", out BepInEx.PluginInfo info)) return;

        Assembly assembly = info.Instance.GetType().Assembly;
        Type discord = assembly.GetType("DiscordBot.Discord");
        Webhook = assembly.GetType("DiscordBot.Webhook");
        WebhookRoute = assembly.GetType("DiscordBot.WebhookRoute");
        Screenshot = assembly.GetType("DiscordBot.Screenshot");
        Gateway = assembly.GetType("DiscordBot.DiscordGatewayClient");
        // SendMessage is matched by its exact parameter list, which includes both enum types, so
        // those must be found first.
        SendMessage = Webhook == null || WebhookRoute == null ? null :
            AccessTools.Method(discord, "SendMessage", new[] { Webhook, typeof(string), typeof(string), typeof(System.Collections.Generic.List<string>), WebhookRoute });
        if (SendMessage == null || !Webhook.IsEnum || !WebhookRoute.IsEnum) throw new InvalidOperationException("DiscordBot's webhook messages changed.");
        if (Screenshot == null) throw new InvalidOperationException("DiscordBot's death screenshots changed.");
        if (Gateway == null) throw new InvalidOperationException("DiscordBot's gateway client changed.");
        Discord = discord;
    }
}
