/*
 * Feeds MESSAGE_CREATE events straight to HandleDispatchEvent and checks the chat line they
 * produce. Mention tokens are replaced with a display name taken from the payload's mentions list.
 * When the list lacks that user, the token becomes a label built from the id. A readable chat
 * window stands in as Chat.instance and is removed afterwards.
 */
using DiscordBot;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordMentionsTests
    {
        [Fact]
        public void MentionsShowAsNamesInGameChat()
        {
            _ = StartedPlugin.Plugin;
            GameObject window = new GameObject("MentionChat");
            Chat previous = Chat.instance;
            try
            {
                ReadableChat chat = window.AddComponent<ReadableChat>();
                Chat.instance = chat;
                // Content and mentions are spliced into the JSON text without escaping, so test
                // strings must not contain quotes or backslashes.
                void Receive(string content, string mentions) => DiscordGatewayClient.instance.HandleDispatchEvent("MESSAGE_CREATE",
                    JObject.Parse("{\"content\":\"" + content + "\",\"author\":{\"username\":\"Bob\"},\"mentions\":" + mentions + "}"));
                // The nickname wins over the global and user names; a literal $ in it survives localization.
                Receive("<@42> bring $item_wood",
                    "[{\"id\":\"42\",\"username\":\"ann\",\"global_name\":\"Ann\",\"member\":{\"nick\":\"Cash$Money\"}}]");
                Assert.EndsWith("Bob: @Cash$Money bring $item_wood", chat.Lines[^1]);
                // A mention the payload does not list still reads as a user.
                Receive("hi <@!7>", "[]");
                // The id is taken from the <@!7> form without its exclamation mark, giving
                // @user-7.
                Assert.EndsWith("Bob: hi @user-7", chat.Lines[^1]);
            }
            finally
            {
                Chat.instance = previous;
                Object.Destroy(window);
            }
        }
    }
}
