/*
 * Drives the coin income channel for a client of a dedicated server, with one process playing both
 * ends. The test sets up a dedicated ZNet and a Game whose profile is player 77, gives the local
 * player 30 Coins and 2 GoldBountyToken, and connects one peer as server and again as client.
 * Opening-balance receipts wait in an outbox file named after world and player, are refused until
 * the character has been saved, and are then written to a per-world JSON-lines journal and removed
 * from the outbox. Saved singletons are restored and each file the test may have written is
 * deleted.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A client of a dedicated server whose characters ServerCharacters keeps; one process plays both
    // ends of the connection, so the server's and the client's handlers register on one rpc.
    public class CoinIncomeChannelTests
    {
        [Fact]
        public void TheOpeningBalanceReachesTheServersJournalOnceTheCharacterIsSaved()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, Game, Player) previous = (ZNet.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("CoinWorld"), body = new GameObject("CoinPlayer");
            GameObject coins = new GameObject("Coins"), tokens = new GameObject("GoldBountyToken");
            // Using the current tick count as world id keeps this run's outbox, journal and
            // character files apart from any left by other runs.
            long worldId = DateTime.UtcNow.Ticks;
            string outbox = Path.Combine(Paths.BepInExRootPath, "coin-income-state", worldId + "-77.dat");
            string characters = Path.Combine(Paths.ConfigPath, "ServerCharacters");
            string journal = Path.Combine(characters, "coin-income", worldId + ".jsonl");
            try
            {
                ZNet net = world.AddComponent<ZNet>();
                (net.m_isDedicated, net.m_worldUID) = (true, worldId);
                Game game = world.AddComponent<Game>();
                game.m_playerProfile = new PlayerProfile("miner") { m_playerName = "Miner", m_playerID = 77 };
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                (player.m_playerID, player.m_inventory) = (77, new Inventory("Inventory", null, 8, 4));
                foreach ((GameObject prefab, int stack) in new[] { (coins, 30), (tokens, 2) })
                {
                    ItemDrop.ItemData item = prefab.AddComponent<ItemDrop>().m_itemData;
                    (item.m_dropPrefab, item.m_stack, item.m_shared.m_name, item.m_shared.m_maxStackSize) = (prefab, stack, "$" + prefab.name, 999);
                    player.m_inventory.AddItem(item);
                }
                ZNetPeer client = new ZNetPeer(new ZSteamSocket("Steam_" + worldId), true) { m_uid = 7, m_playerName = "miner" };
                // The same peer is connected while the ZNet is a server and again after clearing
                // m_isServer, so both ends' handlers register on its one rpc.
                net.OnNewConnection(client);
                net.m_isServer = false;
                net.OnNewConnection(client);

                // The server refuses receipts from a connection whose character it has not saved; they stay queued.
                Frames.Step(3f);
                Assert.False(File.Exists(journal));
                Assert.Equal(2, JArray.Parse(File.ReadAllText(outbox)).Count);

                // Once ServerCharacters holds the character, the resent receipts are journaled and acknowledged.
                game.SavePlayerProfile(false);
                Frames.Step(3f);
                Frames.Step(3f);
                JObject[] records = File.ReadAllLines(journal).Select(JObject.Parse).ToArray();
                // Records are sorted before comparison because the test does not fix the order in
                // which the two currencies are journaled.
                Assert.Equal(new[] { "Coins:30", "GoldBountyToken:2" }, records.Select(record => record["Event"]["Currency"] + ":" + record["Event"]["Amount"]).OrderBy(text => text));
                Assert.All(records, record => Assert.Equal("opening", (string)record["Event"]["Kind"]));
                Assert.Empty(JArray.Parse(File.ReadAllText(outbox)));
            }
            finally
            {
                (ZNet.instance, Game.instance, Player.m_localPlayer) = previous;
                foreach (GameObject gone in new[] { world, body, coins, tokens }) Object.Destroy(gone);
                // ServerCharacters names the saved character file after the world id and the
                // profile name miner; it is deleted along with the outbox and journal.
                foreach (string file in new[] { outbox, journal, Path.Combine(characters, worldId + "_miner.fch") })
                    if (File.Exists(file)) File.Delete(file);
            }
        }
    }
}
