/*
 * Checks how ship ownership and speed follow the game whose player steers. The first test covers
 * three paths: helm control granted through RPC_RequestControl, a self-granted ship handed over
 * once the rower enters its trigger, and a ship given on the server to the peer whose character is
 * connected to the hull and named as its user. The second feeds in a ZDOData package that returns
 * a remote ship to this game and checks that the locally requested speed survives. The third
 * checks that a ship's Container refuses to open for another game while a plain chest opens. Each
 * test saves the globals and session ID and restores them in finally.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class HelmSimulationTests
    {
        [Fact]
        public void AShipGoesToTheGameOfThePlayerAtItsHelm()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, ZDOMan, ZNetScene, ZRoutedRpc) previous = (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ZRoutedRpc.instance);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("HelmWorld"), prefab = new GameObject("HelmKarve"), rower = new GameObject("HelmRower", typeof(CapsuleCollider));
            Ship first = null, second = null;
            try
            {
                // The world stays inactive while ZNet, ZDOMan, ZRoutedRpc and the prefab list are
                // set up, so its components start with all of them in place.
                world.SetActive(false);
                ZNet net = world.AddComponent<ZNet>();
                new ZDOMan(64);
                new ZRoutedRpc(true);
                prefab.AddComponent<Ship>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(prefab);
                world.SetActive(true);
                // Boat builds a networked hull with a helm child whose ShipControlls points back
                // at the ship.
                Ship Boat()
                {
                    GameObject hull = new GameObject("HelmKarve", typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncTransform));
                    Ship ship = hull.AddComponent<Ship>();
                    GameObject helm = new GameObject("Helm");
                    helm.transform.SetParent(hull.transform);
                    ship.m_shipControlls = helm.AddComponent<ShipControlls>();
                    ship.m_shipControlls.m_ship = ship;
                    return ship;
                }
                long Owner(Ship ship) => ship.GetComponent<ZNetView>().GetZDO().GetOwner();
                // Game 5 plays the rower, player 7.
                Player player = rower.AddComponent<Player>();
                (player.m_playerID, player.m_owner) = (7L, 5L);

                // Game 5 asks for the first ship's helm for its rower: granted, the ship goes to game 5 with its speed.
                first = Boat();
                // One Forward call from Stop sets Slow, which must be in the ZDO after the ship
                // changes hands.
                first.Forward();
                Traverse.Create(first.m_shipControlls).Method("RPC_RequestControl", 5L, 7L).GetValue();
                Assert.Equal(5L, Owner(first));
                Assert.Equal((int)Ship.Speed.Slow, first.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_forward));
                // A grant this game made itself moves nothing; the owner's next update hands the ship over once the rower is aboard.
                second = Boat();
                // The request comes from this game's own session ID, so ownership stays here until
                // the owner's update finds the rower aboard.
                Traverse.Create(second.m_shipControlls).Method("RPC_RequestControl", ZDOMan.GetSessionID(), 7L).GetValue();
                second.CustomFixedUpdate(0.02f);
                Assert.Equal(ZDOMan.GetSessionID(), Owner(second));
                second.OnTriggerEnter(rower.GetComponent<Collider>());
                second.CustomFixedUpdate(0.02f);
                // 5 is the rower's m_owner, so the hand-over goes to the rower's game.
                Assert.Equal(5L, Owner(second));

                // On the server, the send pass gives the second ship to the game whose character its helm names.
                ZNetPeer steersman = new ZNetPeer(new OpenLine("steersman"), false) { m_uid = 9L, m_playerName = "Steersman" };
                // The steersman's character ZDO carries player ID 9001, and the SyncTransform
                // connection below ties it to the hull.
                ZDO character = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
                character.Set(ZDOVars.s_playerID, 9001L);
                steersman.m_characterID = character.m_uid;
                ZDO hull = second.GetComponent<ZNetView>().GetZDO();
                ZDOExtraData.SetConnection(character.m_uid, ZDOExtraData.ConnectionType.SyncTransform, hull.m_uid);
                net.OnNewConnection(steersman);
                // User ID 1234 matches no connected character, so the send pass leaves the ship
                // alone; writing 9001 then sends it to peer 9.
                hull.Set(ZDOVars.s_user, 1234L);
                ZDOMan.instance.Update(0.1f);
                Assert.NotEqual(9L, Owner(second));
                hull.Set(ZDOVars.s_user, 9001L);
                ZDOMan.instance.Update(0.1f);
                Assert.Equal(9L, Owner(second));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, prefab, rower, first ? first.gameObject : null, second ? second.gameObject : null })
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ZRoutedRpc.instance) = previous;
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }

        [Fact]
        public void ASpeedAskedForOnAnotherGamesShipHoldsWhenTheShipComesBack()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan, Player) previous = (ZDOMan.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            GameObject hull = null, body = new GameObject("HelmPilot");
            try
            {
                new ZDOMan(64);
                hull = new GameObject("HelmReturn", typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncTransform));
                Ship ship = hull.AddComponent<Ship>();
                ship.m_shipControlls = hull.AddComponent<ShipControlls>();
                ship.m_shipControlls.m_ship = ship;
                ZDO data = hull.GetComponent<ZNetView>().GetZDO();
                data.SetOwner(5L);
                ZNetPeer other = new ZNetPeer(new OpenLine("other"), false) { m_uid = 5L };
                ZDOMan.instance.AddPeer(other);
                // Arrive builds a ZDOData payload for the ship's ZDO and invokes it on peer 5's
                // RPC, as if it had come from there.
                void Arrive(long owner)
                {
                    // Game 5 sends the ship's data with the new owner, as its send pass would.
                    ZPackage package = new ZPackage(), fields = new ZPackage();
                    // The payload carries the ZDO's ID, the owner revision plus one, the current
                    // data revision, the new owner, the position and the serialized fields, and
                    // ends with ZDOID.None.
                    data.Serialize(fields);
                    package.Write(0);
                    package.Write(data.m_uid);
                    package.Write((ushort)(data.OwnerRevision + 1));
                    package.Write(data.DataRevision);
                    package.Write(owner);
                    package.Write(data.GetPosition());
                    package.Write(fields);
                    package.Write(ZDOID.None);
                    other.m_rpc.Invoke("ZDOData", package);
                }
                // The local player steers game 5's ship and asks twice for more speed: Slow, then Half.
                Player pilot = Player.m_localPlayer = body.AddComponent<Player>();
                pilot.m_doodadController = ship.m_shipControlls;
                ship.Forward();
                // Two Forward calls go from Stop to Slow to Half while the other game still owns
                // the ship.
                ship.Forward();
                // The ship comes back to this game, whose setting goes out as Half although game 5 had Stop.
                Arrive(ZDOMan.GetSessionID());
                Assert.True(ship.IsOwner());
                // Both the ZDO and GetSpeedSetting must read Half, so the Stop serialized from
                // game 5 did not replace the request.
                Assert.Equal((int)Ship.Speed.Half, data.GetInt(ZDOVars.s_forward));
                Assert.Equal(Ship.Speed.Half, ship.GetSpeedSetting());
            }
            finally
            {
                foreach (GameObject gone in new[] { hull, body }) if (gone) Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer) = previous;
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }

        [Fact]
        public void TheShipsOwnerRefusesItsStorageToOtherGames()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan, ZRoutedRpc) previous = (ZDOMan.instance, ZRoutedRpc.instance);
            long session = ZDOMan.GetSessionID();
            GameObject hull = null, chest = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                hull = new GameObject("HelmHold", typeof(ZNetView));
                hull.AddComponent<Ship>();
                chest = new GameObject("HelmChest", typeof(ZNetView));
                // Ask adds a Container if there is none, sends an open request from the given game
                // for player 7, and returns the ZDO's owner afterwards.
                long Ask(GameObject storage, long game)
                {
                    Container container = storage.GetComponent<Container>() ?? storage.AddComponent<Container>();
                    Traverse.Create(container).Method("RPC_RequestOpen", game, 7L).GetValue();
                    return storage.GetComponent<ZNetView>().GetZDO().GetOwner();
                }
                // Game 5 is refused the ship's hold, which stays with this game; a chest ashore opens for it.
                Assert.Equal(ZDOMan.GetSessionID(), Ask(hull, 5L));
                Assert.Equal(5L, Ask(chest, 5L));
            }
            finally
            {
                foreach (GameObject gone in new[] { hull, chest }) if (gone) Object.Destroy(gone);
                (ZDOMan.instance, ZRoutedRpc.instance) = previous;
                // The session ID is written back because the test's ZDOMan was made with a
                // different one in effect.
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
            }
        }
    }
}
