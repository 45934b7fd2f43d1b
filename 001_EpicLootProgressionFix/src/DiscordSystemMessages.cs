/*
 * Prefix patches on the webhook send methods of two chat bridge plugins wrap system messages in
 * ansi code boxes. The payload's content, embed descriptions and embed field values are rewritten
 * in place through reflection. Player shouts and chat messages are left plain. Each plugin is
 * patched only if installed, and a missing send method throws.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EpicLootProgressionFix;

internal static class DiscordSystemMessages
{
  private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public |
    BindingFlags.NonPublic;

  internal static void Initialize(IntegrationPatches harmony)
  {
    if (PluginIds.TryGet("nwesterhausen.DiscordConnector", out var connector))
    {
      var webhook = AccessTools.Method(connector.Instance.GetType().Assembly
        .GetType("DiscordConnector.DiscordExecuteWebhook"), "SendFor");
      if (webhook == null) throw new InvalidOperationException("DiscordConnector message API changed.");
      harmony.Patch(webhook, prefix: new HarmonyMethod(typeof(DiscordSystemMessages), nameof(ConnectorMessage)));
    }
    if (DiscordBot.Installed)
    {
      var webhook = AccessTools.Method(DiscordBot.Discord, "DispatchWebhook");
      if (webhook == null) throw new InvalidOperationException("DiscordBot message API changed.");
      harmony.Patch(webhook, prefix: new HarmonyMethod(typeof(DiscordSystemMessages), nameof(BotMessage)));
    }
  }

  internal static string Box(string text)
  {
    if (string.IsNullOrWhiteSpace(text)) return text;
    // Text that is already boxed is returned unchanged, so boxing the same payload twice does not
    // nest boxes.
    if (text.StartsWith("```ansi\n", StringComparison.Ordinal) && text.EndsWith("\n```", StringComparison.Ordinal)) return text;

    return "```ansi\n" + BreakCodeFences(text.Replace("\u001B", "")) + "\n```";
  }

  internal static string BreakCodeFences(string text)
  {
    // Keep the text visible while preventing a backtick run from closing the code box.
    return Regex.Replace(text, @"`(?=`)", "`\u200B");
  }
  /// <summary>
  /// Deletes everything between angle brackets, so "a &lt; b &gt; c" becomes "a  c". A null input
  /// gives an empty string.
  /// </summary>
  internal static string StripTags(string text) =>
    Regex.Replace(text ?? "", @"<[^>]*>", "");

  private static void ConnectorMessage(object __instance, object __0)
  {
    // Player shouts stay plain text.
    string type = __0.ToString();
    if (type == "PlayerShout" || type == "PlayerFirstShout") return;
    BoxPayload(__instance);
  }

  private static void BotMessage(object[] __args)
  {
    // The first argument is compared with "Chat", and the third is the payload that gets boxed.
    if (__args[0].ToString() == "Chat") return;
    BoxPayload(__args[2]);
  }

  private static void BoxPayload(object payload)
  {
    BoxMember(payload, "content");
    if (Read(payload, "embeds") is not IEnumerable embeds) return;
    foreach (var embed in embeds)
    {
      BoxMember(embed, "description");
      if (Read(embed, "fields") is not IEnumerable fields) continue;
      foreach (var field in fields) BoxMember(field, "value");
    }
  }

  /// <summary>
  /// A field is used before a property. A missing member throws instead of being skipped, while a
  /// null instance gives null.
  /// </summary>
  private static object Read(object instance, string name)
  {
    if (instance == null) return null;
    var field = instance.GetType().GetField(name, Members);
    if (field != null) return field.GetValue(instance);
    var property = instance.GetType().GetProperty(name, Members);
    if (property == null) throw new InvalidOperationException($"Discord message member {name} changed.");
    return property.GetValue(instance);
  }

  private static void BoxMember(object instance, string name)
  {
    // Only non-blank strings are rewritten, and they are written back through the same
    // field-then-property lookup that Read uses.
    if (!(Read(instance, name) is string text) || string.IsNullOrWhiteSpace(text)) return;
    var field = instance.GetType().GetField(name, Members);
    if (field != null) field.SetValue(instance, Box(text));
    else instance.GetType().GetProperty(name, Members).SetValue(instance, Box(text));
  }
}
