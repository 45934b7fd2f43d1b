/*
 * Checks how the two Discord bridges wrap messages in ansi code blocks: DiscordApi of the
 * connector and Discord.instance of the bot. Each side records what it would post in a Sent list.
 * The test notes the lengths of those lists first, reads back the new entries by index, and
 * removes them in finally. Server notices, embed descriptions and field values are boxed, while
 * shouts and blank text are not. Bot chat stays plain, and text that is already boxed is not boxed
 * again.
 */
using System.Collections.Generic;
using DiscordBot;
using DiscordConnector;
using Xunit;
using BotHook = DiscordBot.Webhook;
using ConnectorEvent = DiscordConnector.Webhook.Event;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordSystemMessagesTests
    {
        [Fact]
        public void SystemMessagesOfBothBridgesAreBoxedWhileChatStaysPlain()
        {
            _ = StartedPlugin.Plugin;
            int connectorSent = DiscordExecuteWebhook.Sent.Count, botSent = Discord.instance.Sent.Count;
            try
            {
                // DiscordConnector: a server notice and a death embed are boxed; shouts and blank text stay as they are.
                DiscordApi.SendMessage(ConnectorEvent.ServerStart, "Server ``` started");
                DiscordApi.SendMessageWithFields(ConnectorEvent.PlayerDeath, "Ann has died",
                    new List<KeyValuePair<string, string>> { new("Cause", "Falling") });
                DiscordApi.SendMessage(ConnectorEvent.PlayerShout, "hello all");
                DiscordApi.SendMessage(ConnectorEvent.ServerStop, " ");
                List<(ConnectorEvent ev, DiscordExecuteWebhook payload)> posted = DiscordExecuteWebhook.Sent.GetRange(connectorSent, 4);
                // Each backtick in a run gets a zero-width space after it except the last, so the
                // three in the notice cannot close the block early.
                Assert.Equal("```ansi\nServer `\u200B`\u200B` started\n```", posted[0].payload.content);
                Assert.Equal("```ansi\nAnn has died\n```", posted[1].payload.embeds[0].description);
                // Field values are boxed like the description, while field names stay plain.
                Assert.Equal("```ansi\nFalling\n```", posted[1].payload.embeds[0].fields[0].value);
                Assert.Equal("Cause", posted[1].payload.embeds[0].fields[0].name);
                Assert.Equal("hello all", posted[2].payload.content);
                Assert.Equal(" ", posted[3].payload.content);

                // DiscordBot: a notification is boxed once, a chat line is not.
                Discord.instance.SendMessage(BotHook.Notifications, "Bot", "Server is saving", null, WebhookRoute.Default);
                Discord.instance.SendMessage(BotHook.Chat, "Bob", "brb", null, WebhookRoute.Default);
                Discord.instance.SendMessage(BotHook.Notifications, "Bot", "```ansi\nalready boxed\n```", null, WebhookRoute.Default);
                var sent = Discord.instance.Sent.GetRange(botSent, 3);
                Assert.Equal("```ansi\nServer is saving\n```", sent[0].data.content);
                Assert.Equal("brb", sent[1].data.content);
                // Text that already starts with the ansi fence comes back unchanged rather than
                // nested.
                Assert.Equal("```ansi\nalready boxed\n```", sent[2].data.content);
            }
            finally
            {
                // Only entries past the recorded counts are removed, so records from earlier tests
                // stay in place.
                DiscordExecuteWebhook.Sent.RemoveRange(connectorSent, DiscordExecuteWebhook.Sent.Count - connectorSent);
                Discord.instance.Sent.RemoveRange(botSent, Discord.instance.Sent.Count - botSent);
            }
        }
    }
}
