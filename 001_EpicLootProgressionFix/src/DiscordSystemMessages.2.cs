/*
 * Wraps outgoing Discord messages from DiscordConnector and DiscordBot in ansi code blocks,
 * leaving player shouts and chat as they are. Prefixes on each plugin's send method pass the
 * payload to BoxPayload. BoxPayload reads the content, each embed description and each field value
 * by reflection and writes back the boxed text. A missing send method throws during startup.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EpicLootProgressionFix
{
    internal static class DiscordSystemMessages
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void Initialize(Harmony harmony)
        {
            if (PluginIds.TryGet("nwesterhausen.DiscordConnector", out PluginInfo connector))
            {
                Type type = connector.Instance.GetType().Assembly.GetType("DiscordConnector.DiscordExecuteWebhook");
                MethodInfo send = AccessTools.Method(type, "SendFor");
                if (send == null) throw new InvalidOperationException("DiscordConnector message API changed.");
                harmony.Patch(send,
                    prefix: new HarmonyMethod(typeof(DiscordSystemMessages), nameof(ConnectorMessage)));
            }

            if (DiscordBot.Installed)
            {
                MethodInfo dispatch = AccessTools.Method(DiscordBot.Discord, "DispatchWebhook");
                if (dispatch == null) throw new InvalidOperationException("DiscordBot message API changed.");
                harmony.Patch(dispatch,
                    prefix: new HarmonyMethod(typeof(DiscordSystemMessages), nameof(BotMessage)));
            }
        }

        /// <summary>
        /// Blank text and text that is already boxed are returned unchanged, so boxing twice never
        /// nests fences. ESC characters are removed before wrapping.
        /// </summary>
        internal static string Box(string text) =>
            string.IsNullOrWhiteSpace(text) || (text.StartsWith("```ansi\n", StringComparison.Ordinal) && text.EndsWith("\n```", StringComparison.Ordinal)) ?
            text : "```ansi\n" + BreakCodeFences(text.Replace("\x1b", "")) + "\n```";

        internal static string BreakCodeFences(string text) =>
            Regex.Replace(text, "`(?=`)", "`\u200B");
        /// <summary>
        /// Removes everything from each '&lt;' to the next '&gt;', so "&lt;b&gt;Hi&lt;/b&gt;"
        /// becomes "Hi". Null gives an empty string.
        /// </summary>
        internal static string StripTags(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        private static void ConnectorMessage(object __instance, object __0)
        {
            // __0 is the DiscordConnector message type; only the two shout types stay unboxed.
            string type = __0.ToString();
            if (type != "PlayerShout" && type != "PlayerFirstShout") BoxPayload(__instance);
        }

        private static void BotMessage(object[] __args)
        {
            // The first argument is the message kind and the third is the payload object.
            if (__args[0].ToString() != "Chat") BoxPayload(__args[2]);
        }

        private static void BoxPayload(object payload)
        {
            BoxMember(payload, "content");
            // A payload without embeds gets only its content boxed.
            if (!(Read(payload, "embeds") is IEnumerable embeds)) return;
            foreach (object embed in embeds)
            {
                BoxMember(embed, "description");
                if (Read(embed, "fields") is IEnumerable fields)
                    foreach (object field in fields) BoxMember(field, "value");
            }
        }

        // Payload members may be fields or properties.
        private static object Read(object instance, string name)
        {
            // Null yields null, so BoxMember skips a null embed or field.
            if (instance == null) return null;
            FieldInfo field = instance.GetType().GetField(name, Members);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = instance.GetType().GetProperty(name, Members);
            // A member that exists as neither a field nor a property throws, instead of being
            // skipped silently.
            if (property == null) throw new InvalidOperationException("Discord message member " + name + " changed.");
            return property.GetValue(instance);
        }

        private static void BoxMember(object instance, string name)
        {
            // Values that are not strings, or are blank, are left as they are.
            if (!(Read(instance, name) is string text) || string.IsNullOrWhiteSpace(text)) return;
            // The write mirrors Read's lookup, a field first and then a property, so the same
            // member that was read gets updated.
            FieldInfo field = instance.GetType().GetField(name, Members);
            if (field != null) field.SetValue(instance, Box(text));
            else instance.GetType().GetProperty(name, Members).SetValue(instance, Box(text));
        }
    }
}
