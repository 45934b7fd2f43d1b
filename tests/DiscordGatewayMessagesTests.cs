using System.Threading;
using DiscordBot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordGatewayMessagesTests
    {
        [Fact]
        public void MessagesLongerThanOneBufferArriveWhole()
        {
            _ = StartedPlugin.Plugin;
            GameObject window = new GameObject("GatewayChat");
            Chat previous = Chat.instance;
            using DiscordGateway gateway = new DiscordGateway();
            Coroutine listening = null;
            try
            {
                ReadableChat chat = window.AddComponent<ReadableChat>();
                Chat.instance = chat;
                listening = DiscordGatewayClient.instance.StartCoroutine(DiscordGatewayClient.instance.ListenForMessages(gateway.Client, CancellationToken.None));
                string Say(string text, int frame)
                {
                    int lines = chat.Lines.Count;
                    gateway.Send("{\"op\":0,\"t\":\"MESSAGE_CREATE\",\"d\":{\"content\":\"" + text + "\",\"author\":{\"username\":\"Bob\"}}}", frame);
                    for (int frames = 0; frames < 200 && chat.Lines.Count == lines; frames++)
                    {
                        Thread.Sleep(5);
                        Frames.Step();
                    }
                    return chat.Lines.Count == lines ? null : chat.Lines[^1];
                }
                // A 10,000-character message in 3,000-byte frames, then a short one in a single frame.
                string saga = new string('a', 10000);
                Assert.EndsWith("Bob: " + saga, Say(saga, 3000));
                Assert.EndsWith("Bob: short", Say("short", 4096));
            }
            finally
            {
                DiscordGatewayClient.instance.StopCoroutine(listening);
                Chat.instance = previous;
                Object.Destroy(window);
            }
        }
    }
}
