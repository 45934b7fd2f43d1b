/*
 * Checks which chat-display calls on Discord.instance and ChatAI reach game chat: only a Discord
 * broadcast whose last argument is true adds a line. Lines are counted on a readable chat window
 * set as Chat.instance, and the previous window is restored afterwards.
 */
using DiscordBot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordOnlyNotificationsTests
    {
        [Fact]
        public void OnlyMessagesMarkedForDiscordReachGameChat()
        {
            _ = StartedPlugin.Plugin;
            GameObject window = new GameObject("DiscordChat");
            Chat previous = Chat.instance;
            try
            {
                ReadableChat chat = window.AddComponent<ReadableChat>();
                Chat.instance = chat;
                Discord.instance.BroadcastMessage("Ann", "server restart soon", false);
                Discord.instance.DisplayChatMessage("Ann", "plain line", false);
                ChatAI.BroadcastMessage("AI", "generated");
                ChatAI.DisplayChatMessage("AI", "generated");
                // None of the four calls above passes true, and none adds a line.
                Assert.Empty(chat.Lines);
                Discord.instance.BroadcastMessage("Bob", "hello from Discord", true);
                Assert.Single(chat.Lines);
                // The line ends with the sender and text joined by a colon and a space.
                Assert.EndsWith("Bob: hello from Discord", chat.Lines[0]);
            }
            finally
            {
                Chat.instance = previous;
                Object.Destroy(window);
            }
        }
    }
}
