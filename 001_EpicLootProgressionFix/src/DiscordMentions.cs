/*
 * Shows chat-bridge messages with user mentions as readable @names in game chat. When the gateway
 * decodes a message, Capture resolves its mentions against the payload's mention list and files
 * the text under the message object. The chat handler's mention-removal call is replaced by
 * ForChat, which uses that text. Names get a zero-width space after each $ and <, and the display
 * path's localize call becomes LocalizeChat, which rejoins the marked dollars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EpicLootProgressionFix;

internal static class DiscordMentions
{
    private sealed class Display
    {
        internal string Text;
    }

    /// <summary>
    /// Weak keys drop the stored text once the message object is no longer referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Display> Messages = new ConditionalWeakTable<object, Display>();
    private static readonly Regex UserMention = new Regex("<@!?([0-9]+)>", RegexOptions.CultureInvariant);
    private static Type messageType;
    private static System.Reflection.MethodInfo removeMentions;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!DiscordBot.Installed) return;

        var assembly = DiscordBot.Discord.Assembly;
        messageType = assembly.GetType("DiscordBot.Message", true);
        Type gateway = assembly.GetType("DiscordBot.DiscordGatewayClient", true);
        removeMentions = AccessTools.Method(gateway, "RemoveMentions", new[] { typeof(string) });
        if (removeMentions == null) throw new MissingMethodException("DiscordBot's mention filtering changed.");

        harmony.Patch(AccessTools.Method(gateway, "HandleMessageCreate", new[] { typeof(JObject) }),
            transpiler: new HarmonyMethod(typeof(DiscordMentions), nameof(KeepDisplayNames)));
        harmony.Patch(AccessTools.Method(gateway, "HandleChatMessage", new[] { messageType }),
            transpiler: new HarmonyMethod(typeof(DiscordMentions), nameof(DisplayChatMentions)));
        harmony.Patch(AccessTools.Method(DiscordBot.Discord, "DisplayChatMessage", new[] { typeof(string), typeof(string), typeof(bool) }),
            transpiler: new HarmonyMethod(typeof(DiscordMentions), nameof(KeepLiteralDollars)));
    }

    private static IEnumerable<CodeInstruction> KeepDisplayNames(IEnumerable<CodeInstruction> instructions)
    {
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;

            // Only the deserialize call that returns the plugin's message type is matched.
            if (!(instruction.operand is System.Reflection.MethodInfo method) || method.DeclaringType?.FullName != "Newtonsoft.Json.JsonConvert"
                || method.Name != nameof(JsonConvert.DeserializeObject) || method.ReturnType != messageType) continue;

            found++;
            // Dup leaves the new message on the stack for the original code while Capture receives
            // a copy along with the handler's JObject argument.
            yield return new CodeInstruction(OpCodes.Dup);
            yield return new CodeInstruction(OpCodes.Ldarg_1);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DiscordMentions), nameof(Capture)));
        }
        if (found != 1) throw new InvalidOperationException("DiscordBot's gateway message decoding changed.");
    }

    private static IEnumerable<CodeInstruction> DisplayChatMentions(IEnumerable<CodeInstruction> instructions)
    {
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (!instruction.Calls(removeMentions)) { yield return instruction; continue; }

            found++;
            // The content string is still on the stack; the handler's first argument is added as
            // the message, and labels and exception blocks move over so jumps to the old call land
            // here.
            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DiscordMentions), nameof(ForChat)));
        }
        if (found != 1) throw new InvalidOperationException("DiscordBot's chat mention forwarding changed.");
    }

    private static void Capture(object message, JObject data)
    {
        string content = Text(data?["content"]);
        // Messages without a user mention get no entry, so ForChat resolves them without names.
        if (message != null && content != null && UserMention.IsMatch(content))
            Messages.Add(message, new Display { Text = Resolve(content, data["mentions"] as JArray).Trim() });
    }

    private static string ForChat(string content, object message)
    {
        // Without a captured entry, mentions become @user-<id>; for example, <@42> becomes
        // @user-42.
        return message != null && Messages.TryGetValue(message, out Display display) ? display.Text : Resolve(content, null)?.Trim();
    }

    private static string Text(JToken value) => value == null || value.Type != JTokenType.String ? null : (string)value;

    private static IEnumerable<CodeInstruction> KeepLiteralDollars(IEnumerable<CodeInstruction> instructions)
    {
        System.Reflection.MethodInfo localize = AccessTools.Method(typeof(Localization), nameof(Localization.Localize), new[] { typeof(string) });
        int found = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(localize))
            {
                found++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(DiscordMentions), nameof(LocalizeChat));
            }
            yield return instruction;
        }

        if (found != 1) throw new InvalidOperationException("DiscordBot's chat localization changed.");
    }

    /// <summary>
    /// Example: the name Cash$Money is stored as Cash$, a zero-width space and Money; splitting on
    /// that marker localizes Cash and Money separately and joins them with a bare $, so the name
    /// reads Cash$Money again.
    /// </summary>
    private static string LocalizeChat(Localization localization, string text)
    {
        return string.Join("$", text.Split(new[] { "$\u200B" }, StringSplitOptions.None)
            .Select(localization.Localize));
    }

    internal static string Resolve(string content, JArray mentions)
    {
        if (string.IsNullOrEmpty(content)) return content;

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JToken mention in mentions ?? Enumerable.Empty<JToken>())
        {
            if (!(mention is JObject map)) continue;

            string id = Text(map["id"]);
            if (string.IsNullOrEmpty(id)) continue;

            // The name comes from the member nickname, then global_name, then username; blank
            // values fall through, and a later entry for the same id overwrites an earlier one.
            string name = Text((map["member"] as JObject)?["nick"]);
            if (string.IsNullOrWhiteSpace(name)) name = Text(map["global_name"]);
            if (string.IsNullOrWhiteSpace(name)) name = Text(map["username"]);
            if (!string.IsNullOrWhiteSpace(name)) names[id] = name;
        }

        // Each < in a name is followed by a zero-width space that is never removed, and each $ by
        // the marker that LocalizeChat strips.
        return UserMention.Replace(content, match =>
            "@" + (names.TryGetValue(match.Groups[1].Value, out string name)
            ? name.Replace("<", "<\u200B").Replace("$", "$\u200B") : "user-" + match.Groups[1].Value));
    }
}
