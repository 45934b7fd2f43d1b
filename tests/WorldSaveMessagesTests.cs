/*
 * Checks that with the plugin active, neither the autosave warning from Game.UpdateSaving nor
 * ZNet.PrintWorldSaveMessage adds anything to the MessageHud log. An ordinary centre message is
 * still logged. The log is read through Traverse, and MessageHud.instance and ZNet.instance are
 * restored afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WorldSaveMessagesTests
    {
        [Fact]
        public void WorldSaveWarningAndNoticeStayOffTheScreenWhileOtherMessagesShow()
        {
            _ = StartedPlugin.Plugin;
            (MessageHud hud, ZNet net) = (MessageHud.instance, ZNet.instance);
            GameObject world = new GameObject("SaveWorld");
            try
            {
                MessageHud messages = world.AddComponent<MessageHud>();
                List<string> log = Traverse.Create(messages).Field<List<string>>("m_messageLog").Value;
                Game game = new GameObject("Game").AddComponent<Game>();
                game.transform.SetParent(world.transform);
                // The autosave comes 30 seconds nearer.
                game.m_saveTimer = game.m_saveInterval - 31f;
                // Starting 31 seconds short of the interval, this 2-second update leaves 29
                // seconds to go.
                game.UpdateSaving(2f);
                ZNet.instance = world.AddComponent<ZNet>();
                ZNet.instance.PrintWorldSaveMessage();
                messages.MessageAll(MessageHud.MessageType.Center, "$msg_sleeping");
                // Only the sleeping message is logged, so neither save message reached the HUD.
                Assert.Equal(new[] { "$msg_sleeping" }, log);
            }
            finally
            {
                Object.Destroy(world);
                (MessageHud.instance, ZNet.instance) = (hud, net);
            }
        }
    }
}
