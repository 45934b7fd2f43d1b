/*
 * Checks that chat sends every line to all as a shout and keeps its text as typed. Both a normal
 * and a shouted line appear in the chat buffer prefixed with the sender's label, and in the
 * overhead text list unchanged. The private lists are read through Traverse, so their contents can
 * be compared directly.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ServerWideChatTests
    {
        [Fact]
        public void EveryLineIsShoutedToAllAndShownAsTyped()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject window = new GameObject("ChatWindow"), body = new GameObject("Talker");
            try
            {
                Chat chat = window.AddComponent<Chat>();
                Player.m_localPlayer = body.AddComponent<Player>();
                // The sender label in the expected lines is built from this player ID.
                Player.m_localPlayer.m_playerID = 76561198000000001L;
                // Traverse returns the live lists, so they reflect the lines sent afterwards.
                List<string> lines = Traverse.Create(chat).Field("m_chatBuffer").GetValue<List<string>>();
                List<string> overhead = Traverse.Create(chat).Field("m_worldTexts").GetValue<List<string>>();
                // A normal line reaches the chat window as a shout, under its sender; neither is upper-cased.
                chat.SendText(Talker.Type.Normal, "Hello there");
                chat.SendText(Talker.Type.Shout, "Gather up");
                Assert.Equal(new[] { "Steam_76561198000000001: Hello there", "Steam_76561198000000001: Gather up" }, lines);
                Assert.Equal(new[] { "Hello there", "Gather up" }, overhead);
            }
            finally
            {
                Object.Destroy(window);
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
