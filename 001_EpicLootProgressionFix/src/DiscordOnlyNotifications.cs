/*
 * Adds prefixes to the chat-bridge plugin's broadcast and chat-display methods so that they do not
 * post into game chat. Each of the five methods is looked up by its exact parameters, and a
 * missing one throws.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class DiscordOnlyNotifications
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("RustyMods.DiscordBot", out BepInEx.PluginInfo info)) return;

        Assembly assembly = info.Instance.GetType().Assembly;
        Type[] message = { typeof(string), typeof(string), typeof(bool) };
        Type[] sender = { typeof(string), typeof(string) };
        foreach (var target in new[]
        {
            (Type: "DiscordBot.Discord", Name: "Internal_BroadcastMessage", Parameters: message),
            (Type: "DiscordBot.Discord", Name: "BroadcastMessage", Parameters: message),
            (Type: "DiscordBot.Discord", Name: "DisplayChatMessage", Parameters: message),
            (Type: "DiscordBot.ChatAI", Name: "BroadcastMessage", Parameters: sender),
            (Type: "DiscordBot.ChatAI", Name: "DisplayChatMessage", Parameters: sender)
        })
        {
            MethodInfo method = AccessTools.Method(assembly.GetType(target.Type), target.Name, target.Parameters);
            if (method == null) throw new InvalidOperationException("DiscordBot in-game relay API changed: " + target.Name);

            // Discord methods run only when their showDiscord argument is true, which Harmony
            // binds by parameter name; the ChatAI methods never run.
            string prefix = target.Type == "DiscordBot.Discord" ? nameof(OnlyDiscordChat) : nameof(SkipGameRelay);
            harmony.Patch(method, new HarmonyMethod(typeof(DiscordOnlyNotifications), prefix));
        }
    }

    /// <summary>
    /// Returning false from a prefix skips the original method.
    /// </summary>
    private static bool OnlyDiscordChat(bool showDiscord) => showDiscord;

    private static bool SkipGameRelay() => false;
}
