/*
 * When DiscordBot is installed, rewrites its death-feed webhook traffic. Embed messages are resent
 * as plain messages whose text is the formatted title, and image or gif messages get their text
 * formatted. Initialize resolves the DeathFeed webhook value once, and each prefix compares its
 * first argument with it, leaving every other webhook alone.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class DeathFeedWithoutEmbed
{
    /// <summary>
    /// Boxed DeathFeed enum value; Equals compares it by value with the boxed webhook argument.
    /// </summary>
    private static object deathFeed;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!DiscordBot.Installed)
        {
            return;
        }
        MethodInfo embed = AccessTools.Method(DiscordBot.Discord, "SendEmbedMessage",
            new[] { DiscordBot.Webhook, typeof(string), typeof(string), typeof(string), typeof(string), DiscordBot.WebhookRoute });
        // A missing method or enum member stops initialization with an exception instead of
        // patching something else.
        if (embed == null || !Enum.IsDefined(DiscordBot.Webhook, "DeathFeed"))
        {
            throw new InvalidOperationException("DiscordBot webhook API changed.");
        }
        deathFeed = Enum.Parse(DiscordBot.Webhook, "DeathFeed");
        harmony.Patch(embed, prefix: new HarmonyMethod(typeof(DeathFeedWithoutEmbed), nameof(SendEmbedMessage)));
        foreach (string method in new[] { "SendImageMessage", "SendGifMessage" })
        {
            harmony.Patch(AccessTools.Method(DiscordBot.Discord, method)
                    ?? throw new InvalidOperationException("DiscordBot webhook API changed."),
                prefix: new HarmonyMethod(typeof(DeathFeedWithoutEmbed), nameof(CaptionPicture)));
        }
    }

    private static void CaptionPicture(object __0, ref string content)
    {
        if (Equals(__0, deathFeed) && !string.IsNullOrWhiteSpace(content))
        {
            content = DeathMessageFormatting.ForDiscord(content);
        }
    }

    /// <summary>
    /// Returning false skips the original embed. The arguments follow the signature resolved in
    /// Initialize (webhook, four strings, route), and a blank title falls back to the normal embed.
    /// </summary>
    private static bool SendEmbedMessage(object __instance, object[] __args)
    {
        if (!Equals(__args[0], deathFeed))
        {
            return true;
        }
        string title = (string)__args[2];
        if (string.IsNullOrWhiteSpace(title))
        {
            return true;
        }
        DiscordBot.SendMessage.Invoke(__instance,
            new[] { __args[0], __args[3], DeathMessageFormatting.ForDiscord(title), null, __args[5] });
        return false;
    }
}
