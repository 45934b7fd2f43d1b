/*
 * Checks that a client's tombstone data reaches the server when the grave is set up and again when
 * the game shuts down, and that a server sends nothing at shutdown. The client's ZDOMan gets one
 * peer whose RPC routes "ZDOData" into a second, server-side ZDOMan, so the server's revision of
 * the grave's ZDO shows whether a send happened. Singletons and the session ID are saved first and
 * put back in the finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GraveDeliveryTests
    {
        [Fact]
        public void AClientsGraveReachesTheServerWhenMadeAndAgainAtLogout()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZNetScene scene, Game running) = (ZNet.instance, ZDOMan.instance, ZNetScene.instance, Game.instance);
            // The session ID is kept so the finally block can write it back through Harmony after
            // the test's ZDOMan instances are made.
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("GraveWorld"), grave = new GameObject("Player_tombstone");
            try
            {
                ZNetScene.instance = null;
                ZDOMan server = new ZDOMan(64), client = new ZDOMan(64);
                ZNet.instance = world.AddComponent<ZNet>();
                ZNet.instance.m_isServer = false;
                // The client's connection to the server: what it sends there lands in the server's objects.
                ZNetPeer peer = new ZNetPeer(new OpenLine("server"), true);
                client.AddPeer(peer);
                // Registering the server's handler on the client's peer is what turns a client
                // send into server-side data.
                peer.m_rpc.Register<ZPackage>("ZDOData", server.RPC_ZDOData);
                Game game = world.AddComponent<Game>();

                grave.AddComponent<ZNetView>();
                TombStone stone = grave.AddComponent<TombStone>();
                stone.Setup("Ragnar", 7L);
                ZDO data = grave.GetComponent<ZNetView>().GetZDO();
                // Both ends share one store of values here, so what shows the delivery is the server's copy and its revision.
                Assert.Equal(data.DataRevision, server.GetZDO(data.m_uid).DataRevision);

                data.Set("ownerName", "Ragnar the Twice Fallen");
                // On a client, Shutdown sends the changed grave again, so the server's revision
                // catches up with the local one.
                game.Shutdown();
                Assert.Equal(data.DataRevision, server.GetZDO(data.m_uid).DataRevision);

                // On the server itself nothing is sent.
                ZNet.instance.m_isServer = true;
                data.Set("ownerName", "Ragnar the Host");
                game.Shutdown();
                // The server-side Set moves the local revision one ahead and Shutdown sends
                // nothing, so the server's copy trails by exactly one.
                Assert.Equal(data.DataRevision - 1, server.GetZDO(data.m_uid).DataRevision);
            }
            finally
            {
                HarmonyLib.AccessTools.StaticFieldRefAccess<long>(typeof(ZDOMan), "s_sessionID") = session;
                Object.Destroy(grave);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, Game.instance) = (net, objects, scene, running);
            }
        }
    }
}
