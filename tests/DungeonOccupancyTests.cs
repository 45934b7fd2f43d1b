/*
 * Checks that a teleport to the point at height 5000 is held until the server answers, while a
 * teleport near the ground goes through at once. A server ZNet and a client ZNet run in one
 * process, joined by a single peer, and the local player is pointed at a fresh Player. Frames are
 * stepped so each answer can arrive. Then the client's peer is swapped for one that no server end
 * hears. The finally block clears DungeonOccupancy and puts back the saved ZNet and local player.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DungeonOccupancyTests
    {
        [Fact]
        public void ADungeonEntryWaitsForTheServersAnswer()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Player local) = (ZNet.instance, Player.m_localPlayer);
            GameObject serverSide = new GameObject("OccupancyServer"), clientSide = new GameObject("OccupancyClient");
            Player player = new GameObject("OccupancyPlayer").AddComponent<Player>();
            try
            {
                ZNet server = serverSide.AddComponent<ZNet>();
                ZNet client = clientSide.AddComponent<ZNet>();
                // Only the client end is marked as not the server, so the two components take
                // opposite sides of the one shared peer.
                client.m_isServer = false;
                Player.m_localPlayer = player;
                player.m_teleportCooldown = 5f;
                // One line joins both ends: the server hears the entry request and answers it.
                ZNetPeer line = new ZNetPeer(new OpenLine("server"), true) { m_uid = 1L };
                server.OnNewConnection(line);
                client.OnNewConnection(line);
                Vector3 dungeon = new Vector3(100, 5000, 100), meadow = new Vector3(20, 30, 20);
                Assert.True(player.TeleportTo(dungeon, Quaternion.identity, false));
                Assert.Equal(dungeon, player.m_lastPos);
                // Ten steps of half a second, five seconds in all, give the server time to answer
                // before the next teleport is tried.
                for (int frame = 0; frame < 10; frame++) Frames.Step(0.5f);
                // A teleport on the surface is not held.
                Assert.True(player.TeleportTo(meadow, Quaternion.identity, false));
                Assert.Equal(meadow, player.m_lastPos);
                for (int frame = 0; frame < 10; frame++) Frames.Step(0.5f);
                // With a server that has not answered, the entry is held, and a second one is refused.
                client.GetPeers().Remove(line);
                client.OnNewConnection(new ZNetPeer(new OpenLine("server"), true) { m_uid = 1L });
                Assert.True(player.TeleportTo(dungeon, Quaternion.identity, false));
                // The first entry is still waiting for its answer, so a second request is refused
                // outright.
                Assert.False(player.TeleportTo(dungeon + Vector3.right, Quaternion.identity, false));
                // The position stays at the meadow because the held entry has not moved the
                // player.
                Assert.Equal(meadow, player.m_lastPos);
            }
            finally
            {
                DungeonOccupancy.Clear();
                foreach (GameObject gameObject in new[] { serverSide, clientSide, player.gameObject })
                    Object.Destroy(gameObject);
                (ZNet.instance, Player.m_localPlayer) = (net, local);
            }
        }
    }
}
