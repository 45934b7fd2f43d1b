/*
 * Checks that when a client's Game shuts down, the player's inventory is written to a per-account
 * file under the ServerCharacters config folder, while a shutdown on the server writes nothing.
 * One ZNet plays both roles: the same peer connects first while the ZNet acts as server, then
 * again after m_isServer is cleared. A random account id keeps the file name unique, and the
 * finally block deletes that file and its .fch companion and restores four singletons.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A client whose character ServerCharacters keeps; one process plays both ends of the connection.
    public class LogoutInventoryTests
    {
        [Fact]
        public void TheInventoryReachesTheServerAtLogout()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, Game, ObjectDB, Player) previous = (ZNet.instance, Game.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("LogoutWorld"), body = new GameObject("LogoutPlayer");
            // Format N gives the GUID without hyphens, so the saved file name is unique to this
            // run.
            string account = Guid.NewGuid().ToString("N");
            string saves = Path.Combine(Paths.ConfigPath, "ServerCharacters");
            string kept = Path.Combine(saves, account + "_hauler.inventory");
            try
            {
                // The world stays inactive until ObjectDB lists both prefabs, so the components
                // added to it wake only after setup.
                world.SetActive(false);
                ObjectDB objects = world.AddComponent<ObjectDB>();
                foreach (string name in new[] { "Wood", "Stone" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(world.transform);
                    ItemDrop.ItemData shared = prefab.AddComponent<ItemDrop>().m_itemData;
                    (shared.m_shared.m_name, shared.m_shared.m_maxStackSize) = ("$item_" + name.ToLower(), 50);
                    objects.m_items.Add(prefab);
                }
                ZNet net = world.AddComponent<ZNet>();
                Game game = world.AddComponent<Game>();
                world.SetActive(true);
                game.m_playerProfile = new PlayerProfile("hauler") { m_playerName = "Hauler" };
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.m_inventory.AddItem("Wood", 20, 1, 0, 0L, "", new Vector2i(0, 0), false, false, false);
                player.m_inventory.AddItem("Stone", 5, 1, 0, 0L, "", new Vector2i(1, 0), false, false, false);
                // The peer carries the account id in its socket and the name hauler, the two parts
                // of the expected file name.
                ZNetPeer client = new ZNetPeer(new ZSteamSocket("Steam_" + account), true) { m_uid = 7, m_playerName = "hauler" };
                net.OnNewConnection(client);
                // The server's own logout sends nothing.
                game.Shutdown();
                Assert.False(File.Exists(kept));
                net.m_isServer = false;
                net.OnNewConnection(client);
                // Two shutdowns in a row, the second after the stone is removed, so each one must
                // write the inventory as it is at that moment.
                foreach (string[] carried in new[] { new[] { "Stone:5", "Wood:20" }, new[] { "Wood:20" } })
                {
                    if (carried.Length == 1) player.m_inventory.RemoveItem(player.m_inventory.GetItem("$item_stone"));
                    game.Shutdown();
                    Inventory received = new Inventory("Kept", null, 8, 4);
                    received.Load(new ZPackage(File.ReadAllBytes(kept)));
                    // Sorting the name:stack strings makes the check independent of slot order.
                    Assert.Equal(carried, received.GetAllItems().Select(item => item.m_dropPrefab.name + ":" + item.m_stack).OrderBy(text => text));
                }
            }
            finally
            {
                (ZNet.instance, Game.instance, ObjectDB.instance, Player.m_localPlayer) = previous;
                Object.Destroy(world);
                Object.Destroy(body);
                // The .fch file beside the inventory file is deleted too, in case the shutdown
                // wrote one.
                foreach (string file in new[] { kept, Path.ChangeExtension(kept, ".fch") })
                    if (File.Exists(file)) File.Delete(file);
            }
        }
    }
}
