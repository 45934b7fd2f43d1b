/*
 * Checks that ListenForMessages reassembles a text message split over several WebSocket frames
 * before passing it to chat. A readable chat window becomes Chat.instance, ZRoutedRpc.instance is
 * cleared, and the listener runs as a coroutine on the gateway's client socket. Say sends one
 * MESSAGE_CREATE payload and steps frames until a new chat line appears. The finally block stops
 * the coroutine and restores both globals.
 */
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
            (Chat previous, ZRoutedRpc routes) = (Chat.instance, ZRoutedRpc.instance);
            using DiscordGateway gateway = new DiscordGateway();
            Coroutine listening = null;
            try
            {
                ReadableChat chat = window.AddComponent<ReadableChat>();
                (Chat.instance, ZRoutedRpc.instance) = (chat, null);
                listening = DiscordGatewayClient.instance.StartCoroutine(DiscordGatewayClient.instance.ListenForMessages(gateway.Client, CancellationToken.None));
                string Say(string text, int frame)
                {
                    int lines = chat.Lines.Count;
                    gateway.Send("{\"op\":0,\"t\":\"MESSAGE_CREATE\",\"d\":{\"content\":\"" + text + "\",\"author\":{\"username\":\"Bob\"}}}", frame);
                    // This polls for up to 10 seconds. Each round sleeps 5 ms and steps a frame so
                    // the coroutine can advance, and the loop stops as soon as the line count
                    // changes.
                    for (System.DateTime end = System.DateTime.Now.AddSeconds(10); System.DateTime.Now < end && chat.Lines.Count == lines;)
                    {
                        Thread.Sleep(5);
                        Frames.Step();
                    }
                    // A timeout returns null, which fails the EndsWith assertion instead of
                    // indexing into the list.
                    return chat.Lines.Count == lines ? null : chat.Lines[^1];
                }
                // A 10,000-character message in 3,000-byte frames, then a short one in a single frame.
                string saga = new string('a', 10000);
                // The 10,000 characters plus the JSON wrapper come to just over 10,000 bytes, so
                // they go out in four frames of at most 3,000 bytes.
                Assert.EndsWith("Bob: " + saga, Say(saga, 3000));
                Assert.EndsWith("Bob: short", Say("short", 4096));
            }
            finally
            {
                // The coroutine is stopped before the gateway is disposed at the end of the using
                // scope.
                DiscordGatewayClient.instance.StopCoroutine(listening);
                (Chat.instance, ZRoutedRpc.instance) = (previous, routes);
                Object.Destroy(window);
            }
        }
    }
}
