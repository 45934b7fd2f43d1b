/*
 * Holds two networking tests. The first builds a ZDOMan with one peer whose Steam connection
 * reports a send rate and ping, and creates 501 objects. It then counts ZDOData packages through
 * an RPC handler to see whether an update sends, given the socket's queued bytes. On a dedicated
 * server the game-server connection table is read instead, and the window is capped. The second
 * test checks that the server send-rate setting reaches Steam's global rate limits only when ZNet
 * is dedicated. Both tests restore the global instances and tables in finally.
 */
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SendWindowTests
    {
        [Fact]
        public void ZdoSendWindowFollowsThePeersSendRateAndPing()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("SendWindowWorld");
            HSteamNetConnection connection = new HSteamNetConnection { m_HSteamNetConnection = 42 };
            try
            {
                ZDOMan zdos = new ZDOMan(64);
                ZNet server = world.AddComponent<ZNet>();
                ZSteamSocket socket = new ZSteamSocket("Viking");
                // Sets the socket's private connection handle so that the connection tables
                // indexed by that handle describe this peer.
                AccessTools.FieldRefAccess<ZSteamSocket, HSteamNetConnection>("m_con")(socket) = connection;
                ZNetPeer peer = new ZNetPeer(socket, false);
                zdos.AddPeer(peer);
                int packages = 0;
                peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => packages++);
                ZDOID id = zdos.CreateNewZDO(Vector3.zero, 1).m_uid;
                for (int i = 0; i < 500; i++)
                    zdos.CreateNewZDO(Vector3.zero, 1);
                // Sets the queued byte count, runs one 0.05 s update and reports whether a new
                // ZDOData package went out.
                bool Sends(int queued)
                {
                    (socket.m_sendQueueSize, int before) = (queued, packages);
                    zdos.Update(0.05f);
                    return packages > before;
                }

                // 1 MB/s at 50 ms ping, plus 100 ms for the return: a 150,000-byte window,
                // so one package carries all 501 objects, more than the game's 10 KiB.
                SteamNetworkingSockets.s_connections[connection] = new() { m_nSendRateBytesPerSecond = 1_000_000, m_nPing = 50 };
                Assert.True(Sends(0));
                // Nothing has changed since the first send, so a second update has nothing to
                // send.
                Assert.False(Sends(0));
                // Forcing the object gives the next update something to send, so only the queue
                // size decides the result: 140,000 is under the 150,000 window and 160,000 is over
                // it.
                zdos.ForceSendZDO(id);
                Assert.True(Sends(140_000));
                zdos.ForceSendZDO(id);
                Assert.False(Sends(160_000));
                // A dedicated server measures through its own connections, and a fast peer stops at 256 KiB.
                SteamNetworkingSockets.s_connections.Remove(connection);
                server.m_isDedicated = true;
                SteamGameServerNetworkingSockets.s_connections[connection] = new() { m_nSendRateBytesPerSecond = 10_000_000, m_nPing = 100 };
                // At 10 MB/s with 100 ms ping plus 100 ms, the window would be 2,000,000 bytes, so
                // the 262,144-byte cap decides: exactly the cap still sends, and one byte more
                // does not.
                Assert.True(Sends(262_144));
                zdos.ForceSendZDO(id);
                Assert.False(Sends(262_145));
            }
            finally
            {
                SteamNetworkingSockets.s_connections.Remove(connection);
                SteamGameServerNetworkingSockets.s_connections.Remove(connection);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }

        [Fact]
        public void SteamSendRateIsSetOnlyOnADedicatedServer()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, int rate) = (ZNet.instance, Plugin.ServerSendRate.Value);
            GameObject world = new GameObject("SendRateServer");
            try
            {
                ZNet server = world.AddComponent<ZNet>();
                Plugin.ServerSendRate.Value = 1024;
                // A game hosted from the client leaves Steam's rate alone.
                AccessTools.Method(typeof(ZSteamSocket), "RegisterGlobalCallbacks").Invoke(null, null);
                Assert.Empty(SteamGameServerNetworkingUtils.s_globalValues);
                server.m_isDedicated = true;
                AccessTools.Method(typeof(ZSteamSocket), "RegisterGlobalCallbacks").Invoke(null, null);
                // The setting of 1024 is applied as 1024 * 1024 to both the minimum and the
                // maximum rate.
                Assert.Equal(1024 * 1024, SteamGameServerNetworkingUtils.s_globalValues[ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin]);
                Assert.Equal(1024 * 1024, SteamGameServerNetworkingUtils.s_globalValues[ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax]);
            }
            finally
            {
                SteamGameServerNetworkingUtils.s_globalValues.Clear();
                Plugin.ServerSendRate.Value = rate;
                Object.Destroy(world);
                ZNet.instance = net;
            }
        }
    }
}
