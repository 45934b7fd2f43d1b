/*
 * When the DiscordBot plugin is loaded, this puts a Harmony prefix on five of its in-game relay
 * methods. The three on DiscordBot.Discord run only when their bool argument is true. The two on
 * DiscordBot.ChatAI never run. Every target is looked up by exact signature, so a mismatch throws
 * during startup rather than leaving a method unpatched.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;

namespace EpicLootProgressionFix
{
    internal static class DiscordOnlyNotifications
    {
        internal static void Initialize(Harmony harmony)
        {
            // Without DiscordBot nothing is patched, and the rest of the method is never reached.
            if (!PluginIds.TryGet("RustyMods.DiscordBot", out PluginInfo plugin)) return;

            Assembly asm = plugin.Instance.GetType().Assembly;
            Type[] chatMessage = new[] { typeof(string), typeof(string), typeof(bool) };
            Type[] textMessage = new[] { typeof(string), typeof(string) };
            foreach ((string typeName, string method, Type[] signature) in new[]
            {
                ("DiscordBot.Discord", "Internal_BroadcastMessage", chatMessage),
                ("DiscordBot.Discord", "BroadcastMessage", chatMessage),
                ("DiscordBot.Discord", "DisplayChatMessage", chatMessage),
                ("DiscordBot.ChatAI", "BroadcastMessage", textMessage),
                ("DiscordBot.ChatAI", "DisplayChatMessage", textMessage)
            })
            {
                MethodInfo target = AccessTools.Method(asm.GetType(typeName), method, signature);
                if (target == null) throw new InvalidOperationException("DiscordBot in-game relay API changed: " + method);

                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(DiscordOnlyNotifications), typeName == "DiscordBot.Discord"
                        ? nameof(OnlyDiscordChat) : nameof(SkipGameRelay)));
            }
        }

        /// <summary>
        /// Harmony binds this parameter by name to the target's showDiscord argument. Returning
        /// false skips the original, so the relay goes ahead only when that flag is true.
        /// </summary>
        private static bool OnlyDiscordChat(bool showDiscord) => showDiscord;
        /// <summary>
        /// Always false, so the ChatAI relay methods never run.
        /// </summary>
        private static bool SkipGameRelay() => false;
    }
}
