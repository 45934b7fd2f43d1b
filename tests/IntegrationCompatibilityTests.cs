/*
 * Checks that a server ZNet admits a peer only when the peer's integration capabilities match and
 * it sends a matching client-plugin report. Join opens a peer, runs the handshake, optionally
 * sends capabilities and the report, and then sends PeerInfo with a uid and a name. Accepted peers
 * take that uid and appear in GetPeers. Refused peers keep uid 0 and are absent.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class IntegrationCompatibilityTests
    {
        [Fact]
        public void TheServerLetsInOnlyPeersWithMatchingIntegrationsAndPlugins()
        {
            _ = StartedPlugin.Plugin;
            ZNet net = ZNet.instance;
            GameObject world = new GameObject("HandshakeWorld");
            try
            {
                ZNet server = world.AddComponent<ZNet>();
                // A peer joins and shakes hands; its capabilities come back over the line, and,
                // when it has the same plugins, its plugin report too; then it sends its peer info.
                ZNetPeer Join(long uid, string capabilities, bool report)
                {
                    ZNetPeer peer = new ZNetPeer(new OpenLine("client"), false);
                    // Registers the peer's RPCs so that the invokes below reach the server's
                    // handlers.
                    server.OnNewConnection(peer);
                    peer.m_rpc.Invoke("ServerHandshake");
                    if (capabilities != null)
                        peer.m_rpc.Invoke("valheim.epiclootprogressionfix.integrations.1", capabilities);
                    if (report)
                        peer.m_rpc.Invoke("valheim.epiclootprogressionfix.client-plugins.1", ClientPlugins.Report);
                    ZPackage info = new ZPackage();
                    info.Write(uid);
                    info.Write("Joiner" + uid);
                    // Rewinds the package so that it is read from its start.
                    info.SetPos(0);
                    peer.m_rpc.Invoke("PeerInfo", info);
                    return peer;
                }
                // Peer 11 sends no capabilities yet is accepted, so leaving out capabilities does
                // not refuse a peer. Peer 12 lacks the report, and peer 13 sends differing
                // capabilities.
                ZNetPeer same = Join(11L, null, true), otherPlugins = Join(12L, null, false), otherIntegrations = Join(13L, "1\nsomething else", true);
                Assert.Equal(11L, same.m_uid);
                Assert.Contains(same, server.GetPeers());
                foreach (ZNetPeer refused in new[] { otherPlugins, otherIntegrations })
                    Assert.Equal((0L, false), (refused.m_uid, server.GetPeers().Contains(refused)));
                // The admitted peer is disconnected before the world is destroyed.
                server.Disconnect(same);
            }
            finally
            {
                Object.Destroy(world);
                ZNet.instance = net;
            }
        }
    }
}
