/*
 * Makes the server, not the client, roll each item refinement, and records every roll in an
 * append-only journal for each world. When the crafting timer ends, Craft sends the item, target
 * quality, a nonce and any stored receipt. Decide validates and rate-limits the request, then
 * either resends the unsettled roll for that account, item and quality or journals a new random
 * one before replying. Receive checks the reply against the pending request and the open forge,
 * then runs the game's crafting with that roll forced in; a completed refinement is saved as a
 * receipt in the character and reported. Applied and Settle confirm the receipt against saved
 * character state and journal it as applied, after which Settled clears the client's copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Makes the dedicated server the sole, host-independent source of each
    /// refinement roll, and gives every outcome a durable, unique record.
    /// </summary>
    [HarmonyPatch]
    internal static class RefinementRolls
    {
        /// <summary>
        /// The client sends requests and applied receipts; the server answers with rolls and
        /// settlements.
        /// </summary>
        private const string RequestRpc = "valheim.epiclootprogressionfix.refinement-roll.request";
        private const string RollRpc = "valheim.epiclootprogressionfix.refinement-roll";
        private const string AppliedRpc = "valheim.epiclootprogressionfix.refinement-roll.applied";
        private const string SettledRpc = "valheim.epiclootprogressionfix.refinement-roll.settled";
        /// <summary>
        /// Seconds a client waits for a roll before giving up, and the shortest gap the server
        /// allows between one account's requests.
        /// </summary>
        private const float ReplyTimeout = 10f;
        private const float RequestInterval = 1f;

        /// <summary>
        /// Private InventoryGui state, read to learn the selected recipe, the exact item being
        /// upgraded and whether the window is still shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgrade =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Animator> Window =
            AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
        /// <summary>
        /// The game's own crafting step. Craft calls it directly when the client decides, and
        /// Receive calls it after setting a granted roll when the server decides.
        /// </summary>
        private static readonly Action<InventoryGui, Player> DoCrafting =
            AccessTools.MethodDelegate<Action<InventoryGui, Player>>(
                AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
        /// <summary>
        /// Source of the roll bytes; only Decide on the server uses it.
        /// </summary>
        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
        /// <summary>
        /// Client: maps each receipt text to its custom-data key, for every refinement that was
        /// saved but not yet confirmed.
        /// </summary>
        private static readonly Dictionary<string, string> awaitingSettlement = new Dictionary<string, string>();
        /// <summary>
        /// Server: the latest issued or reused roll for each account|item|quality key that has no
        /// applied event yet, rebuilt from the journal by Load.
        /// </summary>
        private static Dictionary<string, Entry> unused = new Dictionary<string, Entry>();
        /// <summary>
        /// Server: time of each account's last request, for the one-second limit.
        /// </summary>
        private static readonly Dictionary<string, float> lastRequest = new Dictionary<string, float>();

        /// <summary>
        /// The client's single outstanding request. Receive compares the reply's item, quality and
        /// nonce against it, and checks that the same item object and station are still in use.
        /// </summary>
        private sealed class Request
        {
            internal string Item;
            internal int Quality;
            internal ItemDrop.ItemData Selected;
            internal CraftingStation Station;
            internal string Nonce;
            internal float Sent;
        }

        /// <summary>
        /// One journal line. Event is issued, reused or applied, and Id ties all of them to the
        /// same roll.
        /// </summary>
        private sealed class Entry
        {
            public string At;
            public string Event;
            public string Id;
            public string Account;
            public string Character;
            public string Item;
            public int Quality;
            public float Roll;
        }

        /// <summary>
        /// granted holds the server's roll only while DoCrafting runs; used records whether the
        /// game asked for it.
        /// </summary>
        private static Request waiting;
        private static float? granted;
        private static bool used;
        /// <summary>
        /// Receipt keys in the character's custom data begin with this prefix, followed by the
        /// world id, item and quality.
        /// </summary>
        private const string ReceiptPrefix = "valheim.epiclootprogressionfix.refined.";
        private static float nextSettlement;
        private static long loadedWorld;
        private static string journal;
        internal const string NoAnswer = "The server didn't decide this refinement, so nothing was refined. Try again.";
        internal const string Cancelled = "Nothing was refined. Stay at the forge until the refinement finishes.";

        /// <summary>
        /// True only on a connected client at an upgrading station with a recipe and item selected.
        /// Servers, single player and ordinary crafting keep the game's own roll.
        /// </summary>
        private static bool ServerDecides(InventoryGui gui)
        {
            CraftingStation station =
                Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            return ZNet.instance != null && !ZNet.instance.IsServer()
                && ZNet.instance.GetServerPeer() != null && station && station.m_upgrader
                && CraftRecipe(gui) != null && CraftUpgrade(gui) != null;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> AskAtTimerEnd(IEnumerable<CodeInstruction> instructions)
        {
            // Swaps the DoCrafting call at the end of the crafting timer for Craft, which takes
            // the same instance and player arguments.
            return Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(InventoryGui), "DoCrafting")),
                AccessTools.Method(typeof(RefinementRolls), nameof(Craft)),
                1,
                "InventoryGui.UpdateRecipe no longer finishes crafting with one DoCrafting call.");
        }

        private static void Craft(InventoryGui gui, Player player)
        {
            if (!ServerDecides(gui))
            {
                DoCrafting(gui, player);
                return;
            }
            // While a request is unanswered, further timer ends are ignored, so only one roll is
            // ever in flight.
            if (waiting != null)
            {
                return;
            }

            // Quality is the target level, so upgrading a quality 2 item requests 3. The nonce
            // ties the reply to this request.
            waiting = new Request
            {
                Item = CraftRecipe(gui).m_item.gameObject.name,
                Quality = CraftUpgrade(gui).m_quality + 1,
                Selected = CraftUpgrade(gui),
                Station = player.GetCurrentCraftingStation(),
                Nonce = Guid.NewGuid().ToString("N"),
                Sent = Time.realtimeSinceStartup,
            };
            ZPackage package = new ZPackage();
            package.Write(waiting.Item);
            package.Write(waiting.Quality);
            package.Write(waiting.Nonce);
            // A stored receipt for the same item and quality lets the server hold back a new roll
            // while that earlier refinement is unconfirmed. An empty string means there is none.
            player.m_customData.TryGetValue(ReceiptKey(waiting.Item, waiting.Quality), out string receipt);
            package.Write(receipt ?? "");
            // Without checkpoint reading, the server looks for receipts on the character's network
            // object, so the receipt is republished there first.
            if (!CharacterCheckpoints.Available && receipt != null)
            {
                PublishReceipt(player, ReceiptKey(waiting.Item, waiting.Quality), receipt);
            }
            ZNet.instance.GetServerPeer().m_rpc.Invoke(RequestRpc, package);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetItemUpgradeChance))]
        [HarmonyPrefix]
        private static bool UseGrantedRoll(ref float __result)
        {
            // Only the first call gets the server roll, which is then cleared, so later calls in
            // the same crafting step fall back to the game's value. used tells Receive the roll
            // was taken.
            if (granted == null)
            {
                return true;
            }
            __result = granted.Value;
            granted = null;
            used = true;
            return false;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        [HarmonyPostfix]
        private static void Register(ZNet __instance, ZNetPeer peer)
        {
            // Each side registers only the handlers it serves, and a client registers only on the
            // server peer, so rolls and settlements from other peers are never handled.
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(RequestRpc, Decide);
                peer.m_rpc.Register<string>(AppliedRpc, Applied);
            }
            else if (peer.m_server)
            {
                peer.m_rpc.Register<ZPackage>(RollRpc, Receive);
                peer.m_rpc.Register<string>(SettledRpc, Settled);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void RestoreReceipts(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !ZNet.instance || ZNet.instance.IsServer())
            {
                return;
            }
            // Rebuilds the retry queue from receipts stored in the character for the current
            // world, so unconfirmed refinements survive a restart. Receipts from other worlds stay
            // stored but are not sent.
            awaitingSettlement.Clear();
            string prefix = ReceiptPrefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ".";
            foreach (var pair in __instance.m_customData)
            {
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal) && pair.Value != null)
                {
                    awaitingSettlement[pair.Value] = pair.Key;
                }
            }
            // Zero makes the next Tick resend at once.
            nextSettlement = 0f;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        [HarmonyPrefix]
        private static void Leaving()
        {
            // Clearing the pending request stops a timeout message after leaving. Receipts remain
            // in the character and come back on the next spawn.
            awaitingSettlement.Clear();
            waiting = null;
        }

        private static void Settled(ZRpc rpc, string receipt)
        {
            // Ignores settlements that don't come from the current server or that name no pending
            // receipt.
            if (ZNet.instance?.GetServerPeer()?.m_rpc != rpc || !awaitingSettlement.TryGetValue(receipt, out string key))
            {
                return;
            }
            awaitingSettlement.Remove(receipt);
            Player player = Player.m_localPlayer;
            // The stored receipt is removed only if it still holds this text, so a newer receipt
            // written meanwhile for the same item and quality is kept.
            if (player && player.m_customData.TryGetValue(key, out string current) && current == receipt)
            {
                player.m_customData.Remove(key);
            }
        }

        internal static void Tick()
        {
            if (awaitingSettlement.Count > 0 && Time.realtimeSinceStartup >= nextSettlement)
            {
                // Retries every two seconds, with at most eight receipts per pass. The array copy
                // keeps the loop independent of changes to the queue.
                nextSettlement = Time.realtimeSinceStartup + 2f;
                ZNetPeer server = ZNet.instance?.GetServerPeer();
                Player player = Player.m_localPlayer;
                if (player && server != null && server.m_rpc.IsConnected())
                {
                    foreach (var pending in awaitingSettlement.Take(8).ToArray())
                    {
                        if (!CharacterCheckpoints.Available)
                        {
                            PublishReceipt(player, pending.Value, pending.Key);
                        }
                        server.m_rpc.Invoke(AppliedRpc, pending.Key);
                    }
                }
            }
            // A pending request fails after ten seconds, or at once when there is no server
            // connection, and the player is told nothing was refined.
            if (waiting == null || (ZNet.instance != null && ZNet.instance.GetServerPeer() != null
                    && Time.realtimeSinceStartup - waiting.Sent < ReplyTimeout))
            {
                return;
            }
            waiting = null;
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, NoAnswer);
            }
        }

        private static void Receive(ZRpc rpc, ZPackage package)
        {
            // Rolls are accepted only from the current server connection.
            if (ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_rpc != rpc)
            {
                return;
            }
            // Fields are read in the order Decide writes them. permit is the roll's journal id and
            // is empty when the server refused.
            string permit = package.ReadString();
            string item = package.ReadString();
            int quality = package.ReadInt();
            float roll = package.ReadSingle();
            var request = waiting;
            string nonce = package.ReadString();
            // A reply to an older or different request is dropped and leaves the pending one in
            // place.
            if (request == null || request.Nonce != nonce
                || request.Item != item || request.Quality != quality)
            {
                return;
            }
            waiting = null;

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            if (permit.Length == 0)
            {
                player.Message(MessageHud.MessageType.Center, NoAnswer);
                return;
            }
            ItemDrop.ItemData selected = gui ? CraftUpgrade(gui) : null;
            // Nothing is crafted if the window closed, the recipe, item object or station changed,
            // or the item left the inventory. The roll then stays unsettled, so the next request
            // for that item and quality gets the same roll.
            if (!gui || !Window(gui).GetBool("visible") || !ServerDecides(gui)
                    || CraftRecipe(gui).m_item.gameObject.name != item
                    || selected.m_quality + 1 != quality
                    || selected != request.Selected
                    || player.GetCurrentCraftingStation() != request.Station
                    || !player.GetInventory().ContainsItem(selected))
            {
                player.Message(MessageHud.MessageType.Center, Cancelled);
                return;
            }

            granted = roll;
            used = false;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // Comparing the Upgrades statistic before and after crafting shows whether the game
            // completed an upgrade.
            float before = profile.m_playerStats[0][PlayerStatType.Upgrades];
            try
            {
                DoCrafting(gui, player);
            }
            finally
            {
                // Cleared in finally so that an unused roll, or one left behind by an exception,
                // can't reach a later upgrade.
                granted = null;
            }
            float after = profile.m_playerStats[0][PlayerStatType.Upgrades];
            // A receipt is written only when the roll was taken, the statistic rose and the
            // selected item object is gone from the inventory.
            if (!used || after <= before || player.GetInventory().ContainsItem(selected))
            {
                return;
            }

            // A receipt is the journal id, a bar and the new Upgrades count, such as id|57. The
            // server later requires a saved count of at least 57.
            string receipt = permit + "|" + after.ToString("R", CultureInfo.InvariantCulture);
            string key = ReceiptKey(item, quality);
            player.m_customData[key] = receipt;
            // The receipt is saved with the profile before it is reported, so the server can
            // confirm it from saved data. If saving fails, nothing is queued or sent now.
            profile.SavePlayerData(player);
            if (profile.Save())
            {
                awaitingSettlement[receipt] = key;
                if (!CharacterCheckpoints.Available)
                {
                    PublishReceipt(player, key, receipt);
                }
                rpc.Invoke(AppliedRpc, receipt);
            }
        }

        private static void Decide(ZRpc rpc, ZPackage package)
        {
            string item = package.ReadString();
            int quality = package.ReadInt();
            string nonce = package.ReadString();
            string receivedReceipt = package.ReadString();
            ZNetPeer peer = ZNet.instance.GetPeers().Find(candidate => candidate.m_rpc == rpc);

            ZPackage reply = new ZPackage();
            string id = "";
            float roll = 0f;
            float now = Time.realtimeSinceStartup;
            try
            {
                // Malformed requests, or requests from a peer that isn't ready, get no reply, and
                // the client's timeout reports the failure.
                if (peer == null || !peer.IsReady() || !Guid.TryParseExact(nonce, "N", out _)
                        || receivedReceipt.Length > 80)
                {
                    return;
                }
                // Rolls are tracked per host name of the connection, not per character.
                string account = peer.m_socket.GetHostName();
                if (lastRequest.TryGetValue(account, out float earlier)
                        && now - earlier < RequestInterval)
                {
                    // Exceptions thrown below are logged and still answered with an empty id,
                    // which the client shows as no answer. The time is stored before validation,
                    // so a rejected request also restarts the one-second window.
                    throw new InvalidDataException("requests arrived too quickly");
                }
                lastRequest[account] = now;

                // The item must be a known prefab and the target quality must be between 2 and
                // 1000.
                if (item == null || item.Length > 80 || ObjectDB.instance.GetItemPrefab(item) == null
                        || quality < 2 || quality > 1000)
                {
                    throw new InvalidDataException(
                        $"unknown item {item} or quality {quality}");
                }
                string key = account + "|" + item + "|"
                    + quality.ToString(CultureInfo.InvariantCulture);
                Load();
                // If an unsettled roll can't be confirmed yet and the client's receipt shows it
                // was already applied, a new roll is refused until the save confirms it. If Settle
                // succeeds, the entry is gone and a fresh roll follows.
                if (unused.TryGetValue(key, out Entry saved) && !Settle(peer, key, saved)
                        && BelongsToReceipt(saved, receivedReceipt))
                {
                    throw new InvalidDataException("waiting for the saved refinement");
                }
                // A roll the client never used is sent again unchanged, so retrying can't change
                // the outcome.
                if (unused.TryGetValue(key, out Entry existing))
                {
                    Write(new Entry
                    {
                        Event = "reused",
                        Id = existing.Id,
                        Account = account,
                        Character = peer.m_playerName,
                        Item = item,
                        Quality = quality,
                        Roll = existing.Roll,
                    });
                }
                else
                {
                    // The low 24 bits divided by 16777215 give a roll from 0 to 1 inclusive;
                    // 0x800000, for example, gives about 0.5.
                    byte[] sample = new byte[4];
                    Random.GetBytes(sample);
                    Entry entry = new Entry
                    {
                        Event = "issued",
                        Id = Guid.NewGuid().ToString("N"),
                        Account = account,
                        Character = peer.m_playerName,
                        Item = item,
                        Quality = quality,
                        Roll = (BitConverter.ToUInt32(sample, 0) & 0xffffff) / 16777215f,
                    };
                    // The roll is journaled before it enters memory or the reply, so a failed
                    // write throws and an unrecorded roll is never sent.
                    Write(entry);
                    unused[key] = entry;
                    existing = entry;
                }
                id = existing.Id;
                roll = existing.Roll;
            }
            catch (Exception exception)
            {
                Debug.LogError($"Progression Fix refinement roll for {peer?.m_playerName}: {exception.GetBaseException().Message}");
            }

            reply.Write(id);
            reply.Write(item ?? "");
            reply.Write(quality);
            reply.Write(roll);
            reply.Write(nonce);
            rpc.Invoke(RollRpc, reply);
        }

        private static void PublishReceipt(Player player, string key, string receipt)
        {
            // Stores the receipt on the character's network object and sends it at once, so Settle
            // can read it there.
            ZDO saved = GameFields.CharacterView(player).GetZDO();
            saved.Set(key, receipt);
            ZDOMan.instance.ForceSendZDO(saved.m_uid);
        }

        private static string ReceiptKey(string item, int quality)
        {
            return ReceiptPrefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)
                + "." + item + "." + quality.ToString(CultureInfo.InvariantCulture);
        }

        private static bool BelongsToReceipt(Entry entry, string receipt)
        {
            // Matching the id together with the bar stops one id from matching a longer one that
            // begins the same way.
            return receipt != null && receipt.StartsWith(entry.Id + "|", StringComparison.Ordinal);
        }

        private static void Applied(ZRpc rpc, string receipt)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(candidate => candidate.m_rpc == rpc);
            if (peer == null || !peer.IsReady() || receipt == null || receipt.Length > 80)
            {
                return;
            }
            try
            {
                Load();
                string account = peer.m_socket.GetHostName();
                var match = unused.FirstOrDefault(pair =>
                    pair.Value.Account == account && BelongsToReceipt(pair.Value, receipt));
                // A receipt with no unsettled roll for this account is answered as settled too.
                // Otherwise silence makes the client retry.
                if (match.Key == null || Settle(peer, match.Key, match.Value))
                {
                    rpc.Invoke(SettledRpc, receipt);
                }
            }
            catch (Exception exception)
            {
                Debug.LogError($"Progression Fix refinement settlement: {exception.GetBaseException().Message}");
            }
        }

        private static bool Settle(ZNetPeer peer, string key, Entry entry)
        {
            string value;
            // With checkpoint reading, the receipt must appear in the character as last saved.
            // Without it, it must appear on the live character object, which must be owned by this
            // peer and be a Player.
            PlayerProfile saved = CharacterCheckpoints.Available ? CharacterCheckpoints.ReadSavedCharacter(peer) : null;
            if (CharacterCheckpoints.Available)
            {
                if (saved == null)
                {
                    return false;
                }
                value = EnchantmentMigration.SavedCharacterValue(saved, ReceiptKey(entry.Item, entry.Quality));
            }
            else
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null || zdo.GetOwner() != peer.m_uid
                        || zdo.GetPrefab() != "Player".GetStableHashCode())
                {
                    return false;
                }
                value = zdo.GetString(ReceiptKey(entry.Item, entry.Quality), "");
            }
            string prefix = entry.Id + "|";
            // The receipt must carry this id and a positive, finite count. With a saved profile,
            // its Upgrades statistic must also reach that count, so a receipt ending in |57 fails
            // against a saved 56.
            if (!BelongsToReceipt(entry, value) || !float.TryParse(
                    value.Substring(prefix.Length),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float count)
                || !(count > 0f) || float.IsInfinity(count)
                || (saved != null && saved.m_playerStats[0][PlayerStatType.Upgrades] < count))
            {
                return false;
            }
            // The applied line is written before the entry leaves memory, so a failed write leaves
            // the roll unsettled.
            Write(new Entry
            {
                Event = "applied",
                Id = entry.Id,
                Account = entry.Account,
                Character = peer.m_playerName,
                Item = entry.Item,
                Quality = entry.Quality,
                Roll = entry.Roll,
            });
            unused.Remove(key);
            return true;
        }

        private static void Load()
        {
            long world = ZNet.instance.GetWorldUID();
            // The journal stays cached until the world changes or a failed write clears it.
            if (journal != null && world == loadedWorld)
            {
                return;
            }
            Dictionary<string, Entry> loaded = new Dictionary<string, Entry>();
            // One JSON-lines file per world id, under the game's save folder.
            string file = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy),
                "refinement-rolls", world.ToString(CultureInfo.InvariantCulture) + ".jsonl");
            if (File.Exists(file))
            {
                foreach (string line in WholeFile.CompleteLines(file))
                {
                    Entry entry;
                    try
                    {
                        entry = JsonConvert.DeserializeObject<Entry>(line);
                    }
                    catch (JsonException exception)
                    {
                        Debug.LogWarning($"Progression Fix skipped a damaged line in {file}: {exception.Message}");
                        continue;
                    }
                    if (entry == null)
                    {
                        continue;
                    }
                    string key = entry.Account + "|" + entry.Item + "|"
                        + entry.Quality.ToString(CultureInfo.InvariantCulture);
                    // Lines are replayed in order: issued or reused sets the current roll for its
                    // key and applied removes it, so what remains are the rolls not yet settled.
                    if (entry.Event == "applied")
                    {
                        loaded.Remove(key);
                    }
                    else if (entry.Event == "issued" || entry.Event == "reused")
                    {
                        loaded[key] = entry;
                    }
                    else
                    {
                        Debug.LogWarning($"Progression Fix skipped a line with an unknown event in {file}: {entry.Event}");
                    }
                }
            }
            // These are assigned only after a full read, so a read error leaves journal unset and
            // the next call reads the file again.
            unused = loaded;
            journal = file;
            loadedWorld = world;
        }

        private static void Write(Entry entry)
        {
            // Stamps the line with the UTC time in round-trip format.
            entry.At = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(journal));
            byte[] line = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entry) + "\n");
            try
            {
                using (FileStream stream = new FileStream(journal, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(line, 0, line.Length);
                    // Flush(true) forces the line to disk before the caller acts on it.
                    stream.Flush(true);
                }
            }
            catch
            {
                // Clearing journal makes the next Load reread the file, so memory is rebuilt from
                // what the file actually holds.
                journal = null;
                throw;
            }
        }
    }
}
