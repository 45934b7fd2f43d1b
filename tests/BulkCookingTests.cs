/*
 * Checks bulk cooking. With the modifier held, one use spreads raw pieces from the bag over the
 * empty slots of the clicked station and then of nearby stations. When a station's owner is
 * another peer and refuses after the wait, the ingredient comes back. Both tests build a small
 * host world through Host, save the network singletons and the session ID first, and put them back
 * in finally so later tests see the old world.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BulkCookingTests
    {
        // A host world with a loaded local player, as the bulk station jobs find it.
        internal static Player Host(GameObject world)
        {
            // Constructing these is what installs them as the current instances; the objects are
            // not kept.
            new ZDOMan(64);
            new ZRoutedRpc(false);
            world.AddComponent<ZNetScene>();
            // A net time of 1000 gives the world a clock that is not at zero.
            world.AddComponent<ZNet>().m_netTime = 1000;
            Player player = Player.m_localPlayer = world.AddComponent<Player>();
            player.m_playerID = 7;
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4]));
            return player;
        }

        [Fact]
        public void HoldingTheModifierFillsEmptySlotsOfNearbyCookingStations()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            // Creating a new ZDOMan can change the static session ID, so it is saved here and
            // written back by reflection in finally.
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("BulkCookWorld"), raw = new GameObject("RawBulkMeat"), cooked = new GameObject("CookedBulkMeat");
            // Two stations 2 apart on x, so the second lies beside the first.
            GameObject body = new GameObject("piece_cookingstation"), other = new GameObject("piece_cookingstation_iron");
            try
            {
                Player player = Host(world);
                ItemDrop meat = raw.AddComponent<ItemDrop>();
                meat.m_itemData.m_shared.m_name = "$item_rawbulkmeat";
                meat.m_itemData.m_dropPrefab = raw;
                // Builds a station with a net view, a collider, two child slots and one
                // conversion, and no fire needed.
                CookingStation Build(GameObject piece, float x)
                {
                    piece.transform.position = new Vector3(x, 0, 0);
                    piece.AddComponent<ZNetView>();
                    piece.AddComponent<SphereCollider>();
                    // Components added to an inactive object do not wake until it is activated, so
                    // the slots and conversion are in place before the station's Awake runs.
                    piece.SetActive(false);
                    CookingStation built = piece.AddComponent<CookingStation>();
                    (built.m_slots, built.m_requireFire) = (new[] { new GameObject("Slot").transform, new GameObject("Slot").transform }, false);
                    foreach (Transform slot in built.m_slots) slot.SetParent(piece.transform);
                    // Raw meat turns into the cooked item after 10 seconds.
                    built.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = cooked.AddComponent<ItemDrop>(), m_cookTime = 10f });
                    piece.SetActive(true);
                    return built;
                }
                CookingStation station = Build(body, 0), beside = Build(other, 2);
                // Joins both slot values with "|"; an empty slot reads as "", so "RawBulkMeat|"
                // means slot0 holds raw meat and slot1 is free.
                string Slots(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO().GetString("slot0", "") + "|" + piece.GetComponent<ZNetView>().GetZDO().GetString("slot1", "");
                ItemDrop.ItemData stack = meat.m_itemData.Clone();
                stack.m_stack = 3;
                // Three raw pieces go into the bag.
                player.GetInventory().AddItem(stack);
                // Without the modifier, one use puts one piece on the clicked station.
                Assert.True(station.OnInteract(player));
                // The placing is only checked after a few 0.1-second frames have run.
                for (int frame = 0; frame < 3; frame++) Frames.Step(0.1f);
                // One plain use moves one piece to slot0 of the clicked station and leaves the
                // other station empty.
                Assert.Equal(("RawBulkMeat|", "|"), (Slots(body), Slots(other)));
                // Holding it, the two pieces left fill the clicked station, then the one beside it.
                Input.Held.Add(KeyCode.LeftShift);
                Assert.True(station.OnInteract(player));
                for (int frame = 0; frame < 5; frame++) Frames.Step(0.1f);
                // Two pieces are left, so the first fills slot1 of the clicked station and the
                // second takes slot0 of the one beside it; the bag is then empty.
                Assert.Equal(("RawBulkMeat|RawBulkMeat", "RawBulkMeat|"), (Slots(body), Slots(other)));
                Assert.Equal(0, player.GetInventory().CountItems("$item_rawbulkmeat"));
            }
            finally
            {
                // Input.Held keeps its keys between tests, so the held shift is cleared here.
                Input.Held.Clear();
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, raw, cooked, body, other })
                    Object.Destroy(gone);
            }
        }

        [Fact]
        public void ARefusalFromTheStationsOwnerAfterTheWaitStillGivesTheIngredientBack()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("LateCookWorld"), raw = new GameObject("RawLateMeat"), body = new GameObject("piece_cookingstation");
            try
            {
                Player player = Host(world);
                ItemDrop meat = raw.AddComponent<ItemDrop>();
                (meat.m_itemData.m_shared.m_name, meat.m_itemData.m_dropPrefab) = ("$item_rawlatemeat", raw);
                body.AddComponent<ZNetView>();
                body.SetActive(false);
                CookingStation station = body.AddComponent<CookingStation>();
                (station.m_slots, station.m_requireFire) = (new[] { body.transform }, false);
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = meat, m_cookTime = 10f });
                body.SetActive(true);
                // The station belongs to another peer, which answers only after the five-second wait.
                (WireLine toOwner, WireLine atOwner) = WireLine.Pair("owner");
                // Peer 99 is reached over one end of the pair; its other end is driven by the ZRpc
                // below.
                ZNetPeer peer = new ZNetPeer(toOwner, false) { m_uid = 99 };
                ZRoutedRpc.instance.AddPeer(peer);
                // Peer 99 is made the station's owner, so the fill has to go through that peer.
                body.GetComponent<ZNetView>().GetZDO().SetOwner(99);
                ZNet.instance.GetPlayerList().Add(new ZNet.PlayerInfo { m_characterID = new ZDOID(99, 1) });
                ZRpc owner = new ZRpc(atOwner);
                owner.Register<ZPackage>("RoutedRPC", (rpc, wire) =>
                {
                    ZRoutedRpc.RoutedRPCData asked = new ZRoutedRpc.RoutedRPCData(), answer = new ZRoutedRpc.RoutedRPCData();
                    asked.Deserialize(wire);
                    (answer.m_senderPeerID, answer.m_targetPeerID, answer.m_targetZDO) = (99, asked.m_senderPeerID, asked.m_targetZDO);
                    answer.m_methodHash = "ProgressionFixCookingReply".GetStableHashCode();
                    // Echoes the first int of the request and adds false, which is the refusal.
                    answer.m_parameters.Write(asked.m_parameters.ReadInt());
                    answer.m_parameters.Write(false);
                    ZPackage reply = new ZPackage();
                    answer.Serialize(reply);
                    rpc.Invoke("RoutedRPC", reply);
                });
                ItemDrop.ItemData stack = meat.m_itemData.Clone();
                player.GetInventory().AddItem(stack);
                Input.Held.Add(KeyCode.LeftShift);
                // The ingredient is taken from the bag as soon as the use is made.
                Assert.True(station.OnUseItem(player, stack));
                // Six one-second frames outlast the five-second wait while the owner has not
                // answered, and the piece is still gone.
                for (int frame = 0; frame < 6; frame++) Frames.Step(1f);
                Assert.Equal(0, player.GetInventory().CountItems("$item_rawlatemeat"));
                // The owner handles the request and sends the refusal first; only after that can
                // the local peer read the reply, which returns the piece.
                owner.Update(0f);
                peer.m_rpc.Update(0f);
                Assert.Equal(1, player.GetInventory().CountItems("$item_rawlatemeat"));
            }
            finally
            {
                Input.Held.Clear();
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, raw, body })
                    Object.Destroy(gone);
            }
        }
    }
}
