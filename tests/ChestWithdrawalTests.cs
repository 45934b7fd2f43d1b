/*
 * Exercises ChestWithdrawal, which takes items out of a chest and delivers them to a character, in
 * two setups. In the first, one process is both server and client. A request for three of five
 * wood is answered and journaled. A resend gets the same answer without taking again. A request
 * whose expected item no longer matches is refused with a null item. In the second, the host asks
 * a chest owned by client 8 over a paired WireLine, and the host's player gets three wood. Swapped
 * globals are restored and written files deleted.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A client of a server that owns a chest; one process plays both ends of the connection, so the
    // server's and the client's handlers register on one rpc.
    public class ChestWithdrawalTests
    {
        [Fact]
        public void AWithdrawalTakesFromTheChestOnceAndIsDeliveredToItsCharacter()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, Game, Player, ZDOMan, ZNetScene, ObjectDB) previous = (ZNet.instance, Game.instance, Player.m_localPlayer, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("WithdrawWorld"), body = new GameObject("WithdrawPlayer"), wood = new GameObject("WithdrawWood");
            // Current ticks give each run its own world id, which names the journal and the stored
            // character file, so runs do not read each other's records.
            long worldId = DateTime.UtcNow.Ticks;
            string characters = Path.Combine(Paths.ConfigPath, "ServerCharacters");
            string journal = Path.Combine(characters, "chest-withdrawals", worldId + ".jsonl");
            GameObject chest = null;
            (string Id, ItemDrop.ItemData Item) delivered = default;
            // Deliveries arrive through the static Delivered event. The last one is kept for the
            // assertions, and the handler is removed in finally so it does not outlive the run.
            void Deliver(string id, object response) => delivered = (id, ChestWithdrawal.ReceivedItem(response));
            ChestWithdrawal.Delivered += Deliver;
            try
            {
                ZNet net = world.AddComponent<ZNet>();
                net.m_worldUID = worldId;
                Game game = world.AddComponent<Game>();
                game.m_playerProfile = new PlayerProfile("withdrawer") { m_playerName = "Withdrawer", m_playerID = 78 };
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                // All wood shares the one wood prefab and the $item_wood name, so requested stacks
                // match the chest's wood.
                ItemDrop.ItemData Wood(int stack) => new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = wood, m_shared = { m_name = "$item_wood", m_maxStackSize = 50 } };
                wood.AddComponent<ItemDrop>().m_itemData = Wood(1);
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.Add(wood);
                // AddComponent already ran Awake with an empty list, so calling it again after
                // adding the wood lets it see the prefab.
                db.Awake();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                (player.m_playerID, player.m_inventory) = (78, new Inventory("Inventory", null, 8, 4));
                chest = new GameObject("WithdrawChest", typeof(ZNetView));
                Container container = chest.AddComponent<Container>();
                container.GetInventory().AddItem(Wood(5));
                // The peer's account carries the world id, which is why the stored character is
                // named worldId followed by _withdrawer.fch, as cleaned up in finally.
                ZNetPeer server = new ZNetPeer(new ZSteamSocket("Steam_" + worldId), true) { m_uid = 8, m_playerName = "withdrawer" };
                net.OnNewConnection(server);
                net.m_isServer = false;
                // The peer is registered as server and then with m_isServer false, which puts both
                // ends' handlers on its rpc. The flag stays false afterwards, so the requests
                // below are sent as the client.
                net.OnNewConnection(server);
                // The profile is saved before any withdrawal, and three seconds of frames are
                // stepped so that save is handled before the first request.
                game.SavePlayerProfile(false);
                Frames.Step(3f);
                // Builds a request package with an int 0, two cells at (0, 0), the count and a
                // false flag. Create pairs it with the chest's ZDO id and the item the client
                // expects to find there.
                ChestWithdrawal.Withdrawal Ask(int count, ItemDrop.ItemData expected)
                {
                    ZPackage request = new ZPackage();
                    request.Write(0);
                    request.Write(Vector2i.zero);
                    request.Write(Vector2i.zero);
                    request.Write(count);
                    request.Write(false);
                    ChestWithdrawal.Withdrawal withdrawal = ChestWithdrawal.Create(chest.GetComponent<ZNetView>().GetZDO().m_uid, expected, request);
                    ChestWithdrawal.Send(withdrawal);
                    return withdrawal;
                }

                // Three of the chest's five wood reach the character, and the server journals the request and its result.
                ChestWithdrawal.Withdrawal first = Ask(3, Wood(5));
                Assert.Equal(first.Id, delivered.Id);
                Assert.Equal(3, delivered.Item.m_stack);
                Assert.Equal(2, container.GetInventory().CountItems("$item_wood"));
                // Two journal lines, one for the request and one for its result.
                Assert.Equal(2, File.ReadAllLines(journal).Length);
                // The same request sent again gets the same answer without taking twice.
                delivered = default;
                // Sending the same Withdrawal again reuses its Id. The answer repeats the 3 wood
                // while the chest stays at 2.
                ChestWithdrawal.Send(first);
                Assert.Equal((first.Id, 3), (delivered.Id, delivered.Item.m_stack));
                Assert.Equal(2, container.GetInventory().CountItems("$item_wood"));
                // A request for wood the chest no longer holds as expected is refused and takes nothing.
                ItemDrop.ItemData worn = Wood(2);
                // Wood() sets no quality, so quality 2 makes the expected item differ from what
                // the chest holds.
                worn.m_quality = 2;
                ChestWithdrawal.Withdrawal refused = Ask(2, worn);
                Assert.Equal(refused.Id, delivered.Id);
                Assert.Null(delivered.Item);
                Assert.Equal(2, container.GetInventory().CountItems("$item_wood"));
            }
            finally
            {
                ChestWithdrawal.Delivered -= Deliver;
                (ZNet.instance, Game.instance, Player.m_localPlayer, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance) = previous;
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                // chest is created inside try and may still be null, so each object is checked
                // before it is destroyed.
                foreach (GameObject gone in new[] { world, body, wood, chest }) if (gone) Object.Destroy(gone);
                foreach (string file in new[] { journal, Path.Combine(characters, worldId + "_withdrawer.fch") })
                    if (File.Exists(file)) File.Delete(file);
            }
        }

        [Fact]
        public void TheHostingPlayerWithdrawsFromAChestThatAClientOwns()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, Player, ZDOMan, ZNetScene, ObjectDB) previous = (ZNet.instance, Player.m_localPlayer, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance);
            // The host's own session id doubles below as the uid by which the owning client sees
            // the server.
            long session = ZDOMan.GetSessionID(), worldId = DateTime.UtcNow.Ticks;
            GameObject world = new GameObject("HostWithdrawWorld"), body = new GameObject("HostWithdrawPlayer"), wood = new GameObject("HostWithdrawWood"), chest = null;
            string journal = Path.Combine(Paths.ConfigPath, "ServerCharacters", "chest-withdrawals", worldId + ".jsonl");
            (string Id, ItemDrop.ItemData Item) delivered = default;
            void Deliver(string id, object response) => delivered = (id, ChestWithdrawal.ReceivedItem(response));
            ChestWithdrawal.Delivered += Deliver;
            try
            {
                ZNet net = world.AddComponent<ZNet>();
                net.m_worldUID = worldId;
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                ItemDrop.ItemData Wood(int stack) => new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = wood, m_shared = { m_name = "$item_wood", m_maxStackSize = 50 } };
                wood.AddComponent<ItemDrop>().m_itemData = Wood(1);
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.Add(wood);
                db.Awake();
                Player.m_localPlayer = body.AddComponent<Player>();
                Player.m_localPlayer.m_playerID = 78;
                chest = new GameObject("HostWithdrawChest", typeof(ZNetView));
                Container container = chest.AddComponent<Container>();
                container.GetInventory().AddItem(Wood(5));
                ZDO data = chest.GetComponent<ZNetView>().GetZDO();
                // Owner 8 is the client's uid, so the chest belongs to that client and not to the
                // host.
                data.SetOwner(8);
                // The server's line to the client that owns the chest, and that client's line to the server.
                (WireLine toServer, WireLine toClient) = WireLine.Pair("Steam_owner");
                // atServer is the server's view of client 8. atOwner is that client's view of the
                // server, whose uid is the host's session id.
                ZNetPeer atServer = new ZNetPeer(toClient, false) { m_uid = 8 }, atOwner = new ZNetPeer(toServer, true) { m_uid = session };
                net.OnNewConnection(atServer);
                net.m_isServer = false;
                net.OnNewConnection(atOwner);
                // atOwner was registered with m_isServer false to add the client's handlers. The
                // flag is set back so the request goes out from the server.
                net.m_isServer = true;
                ZPackage request = new ZPackage();
                request.Write(0);
                request.Write(Vector2i.zero);
                request.Write(Vector2i.zero);
                request.Write(3);
                request.Write(false);
                ChestWithdrawal.Withdrawal withdrawal = ChestWithdrawal.Create(data.m_uid, Wood(5), request);
                ChestWithdrawal.Send(withdrawal);
                // The owner takes the wood out and answers; the server gives it to its own player.
                void Play(bool server, long id, ZNetPeer peer)
                {
                    (net.m_isServer, _) = (server, HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(id));
                    // Each turn sets the server flag and session id to the side being played and
                    // then updates that side's rpc. The tuple assignment only serves to make both
                    // settings in one statement, and the Traverse result is discarded.
                    peer.m_rpc.Update(0f);
                }
                // The owner goes first, so its answer is already waiting when the server's rpc is
                // run.
                Play(false, 8L, atOwner);
                Play(true, session, atServer);
                // A null item reads as 0, so the comparison fails instead of throwing.
                Assert.Equal((withdrawal.Id, 3), (delivered.Id, delivered.Item?.m_stack ?? 0));
                Assert.Equal(2, container.GetInventory().CountItems("$item_wood"));
            }
            finally
            {
                ChestWithdrawal.Delivered -= Deliver;
                (ZNet.instance, Player.m_localPlayer, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance) = previous;
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, body, wood, chest }) if (gone) Object.Destroy(gone);
                if (File.Exists(journal)) File.Delete(journal);
            }
        }
    }
}
