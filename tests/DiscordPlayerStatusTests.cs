/*
 * Checks that the server's player-list broadcast updates the bot's presence text on the gateway,
 * and only when the roster has changed. A ZNet on a new object acts as the server, and Join
 * registers peers through OnNewConnection. After a READY event, the client's websocket points at
 * the loopback gateway. Broadcast steps time, sends the list, and reads the presence state from
 * the frame the client sent.
 */
using DiscordBot;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordPlayerStatusTests
    {
        [Fact]
        public void PlayerListBroadcastsSetTheBotStatusOnceEachChange()
        {
            _ = StartedPlugin.Plugin;
            ZNet net = ZNet.instance;
            GameObject world = new GameObject("StatusWorld");
            DiscordGatewayClient client = DiscordGatewayClient.instance;
            using DiscordGateway gateway = new DiscordGateway();
            try
            {
                ZNet server = world.AddComponent<ZNet>();
                void Join(long uid, string name) => server.OnNewConnection(new ZNetPeer(new ZSteamSocket(name), false) { m_uid = uid, m_playerName = name });
                (client.websocket, client.isConnected) = (gateway.Client, true);
                client.HandleDispatchEvent("READY", new JObject());
                string Broadcast()
                {
                    Frames.Step(16f);
                    server.SendPlayerList();
                    // An empty queue means nothing was sent for this list, which the test reports
                    // as null.
                    if (client.messageQueue.Count == 0) return null;
                    // One more frame lets the client send its queued message to the socket before
                    // the gateway reads it.
                    Frames.Step();
                    // The state is read from d.activities[0].state in the presence payload.
                    return (string)JObject.Parse(gateway.Receive())["d"]["activities"][0]["state"];
                }
                Join(1, "Ann");
                Assert.Equal("1 online: Ann", Broadcast());
                Join(2, "bob");
                // Two peers give the count 2, followed by both names in the order they joined,
                // separated by a comma and a space.
                Assert.Equal("2 online: Ann, bob", Broadcast());
                // An unchanged roster is not sent again.
                Assert.Null(Broadcast());
            }
            finally
            {
                (client.websocket, client.isConnected) = (null, false);
                while (client.messageQueue.Count > 0) client.messageQueue.Dequeue();
                ZNet.instance = net;
                Object.Destroy(world);
            }
        }
    }
}
