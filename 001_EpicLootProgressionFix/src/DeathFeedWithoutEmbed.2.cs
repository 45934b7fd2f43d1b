/*
 * When DiscordBot is installed, a prefix on its SendEmbedMessage sends DeathFeed messages as plain
 * messages formatted by DeathMessageFormatting instead of embeds. Other webhooks keep the embed
 * path.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class DeathFeedWithoutEmbed
{
    private static object? deathFeed;

    internal static void Initialize(Harmony harmony)
    {
        if (!DiscordBot.Installed) return;
        MethodInfo? embed = AccessTools.Method(DiscordBot.Discord, "SendEmbedMessage",
            [DiscordBot.Webhook, typeof(string), typeof(string), typeof(string), typeof(string), DiscordBot.WebhookRoute]);
        // Fails at startup if the method signature or the DeathFeed value is missing, rather than
        // patching the wrong target.
        if (embed is null || !Enum.IsDefined(DiscordBot.Webhook, "DeathFeed")) throw new InvalidOperationException("DiscordBot webhook API changed.");
        deathFeed = Enum.Parse(DiscordBot.Webhook, "DeathFeed");
        harmony.Patch(embed, prefix: new HarmonyMethod(typeof(DeathFeedWithoutEmbed), nameof(SendEmbedMessage)));
    }

    private static bool SendEmbedMessage(object __instance, object?[] __args)
    {
        // Returning true runs the original embed send; returning false skips it.
        if (!Equals(__args[0], deathFeed)) return true;
        string message = (string)__args[2]!;
        if (string.IsNullOrWhiteSpace(message)) return true;
        // Passes the webhook, the fourth argument, the formatted message, null and the route
        // argument.
        DiscordBot.SendMessage.Invoke(__instance, [__args[0], __args[3], DeathMessageFormatting.ForDiscord(message), null, __args[5]]);
        return false;
    }
}
