/*
 * Checks when opening a chest makes the local player take ownership of its ZDO. A server ZNet
 * knows one connected peer with uid 7. Open builds a chest with a given recorded owner, lets a
 * given user interact with it, and returns the ZDO. Each chest is collected in a list so the
 * finally can destroy it, however far the test got.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StationOwnershipTests
    {
        [Fact]
        public void TheLocalPlayerTakesOverAChestWhoseOwnerHasLeft()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("OwnerWorld"), body = new GameObject("OwnerPlayer"), stranger = new GameObject("OwnerStranger");
            List<GameObject> chests = new List<GameObject>();
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                ZNet server = world.AddComponent<ZNet>();
                // Player 7 is still connected.
                server.OnNewConnection(new ZNetPeer(new ZSteamSocket("owner-peer"), false) { m_uid = 7, m_characterID = new ZDOID(7, 1) });
                server.SendPlayerList();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                ZDO Open(long owner, Humanoid user)
                {
                    GameObject chest = new GameObject("OwnerChest");
                    chests.Add(chest);
                    ZDO zdo = chest.AddComponent<ZNetView>().GetZDO();
                    // The owner is written before Interact so that the use sees the chosen owner.
                    zdo.SetOwner(owner);
                    chest.AddComponent<Container>().Interact(user, false, false);
                    return zdo;
                }
                // No peer has uid 42, so the local player's use takes over the chest.
                Assert.True(Open(42, player).IsOwner());
                // Peer 7 is connected, so the chest keeps owner 7 even when the local player opens
                // it.
                Assert.Equal(7, Open(7, player).GetOwner());
                // Another player's use claims nothing.
                Assert.Equal(42, Open(42, stranger.AddComponent<Player>()).GetOwner());
            }
            finally
            {
                // Chests are destroyed first, then the fixed objects, then the four globals are
                // restored.
                foreach (GameObject gone in chests)
                    Object.Destroy(gone);
                foreach (GameObject gone in new[] { world, body, stranger })
                    Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, objects, routes, local);
            }
        }
    }
}
