/*
 * Records item and treasure events on the client, sends them to a dedicated server in batches of
 * at most 32, and removes them once the server acknowledges their ids. On a client, Tick rebuilds
 * per-world, per-character state whenever the network instance or character changes. It then saves
 * the outbox through a background writer and resends pending events until they are acknowledged.
 * On the server, Receive checks rate, sender identity and batch shape, appends the batch to a
 * journal on the writer thread, and queues an acknowledgement that Tick sends back on the main
 * thread. Treasure finds go to a separate receipt store with its own resend and overdue tracking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// One recorded event, in the same shape in the client outbox, on the wire and in server
    /// validation; Treasure is left out of the JSON when null, and only treasure finds set it.
    /// </summary>
    internal sealed class ItemActivityEvent
    {
        public string Id;
        public string At;
        public long World;
        public long Character;
        public string Action;
        public string Item;
        public int Count;
        public int Quality;
        public string Tracking;
        public bool Begins;
        public string Position;
        public string Biome;
        public string Source;
        public string Origin;
        public string Detail;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TreasureDiscovery Treasure;
    }

    /// <summary>
    /// Details of one treasure find; log lines show Interval as Interval + 1, and report an Owner
    /// of 0 as a find without an owner.
    /// </summary>
    internal sealed class TreasureDiscovery
    {
        public int Schema = 1;
        public long Owner;
        public string Biome;
        public int Interval;
        public string Chest;
        public string Recorder;
    }

    internal sealed class ItemActivityRecord
    {
        public int Version = 1;
        public string Account;
        public string Player;
        public string Received;
        public ItemActivityEvent Event;
    }

    [HarmonyPatch]
    internal static class ItemActivityChannel
    {
        /// <summary>
        /// The server registers only EventsRpc and clients register only AckRpc, so each name must
        /// match on both ends.
        /// </summary>
        private const string EventsRpc = "ProgressionFix.ItemActivity.Events.1";
        private const string AckRpc = "ProgressionFix.ItemActivity.Ack.1";
        /// <summary>
        /// Caps events per batch on both ends: senders take at most this many, and Receive rejects
        /// larger batches.
        /// </summary>
        private const int BatchSize = 32;
        /// <summary>
        /// Backlog size handed to the outbox; once it is full, Tick later reports the dropped count
        /// as a single gap event.
        /// </summary>
        private const int Capacity = 5000;
        private static ManualLogSource logger;
        /// <summary>
        /// Treasure ids already logged as unaccepted after a minute, so that each is logged only
        /// once.
        /// </summary>
        private static readonly HashSet<string> overdue = new HashSet<string>();
        /// <summary>
        /// Time, in realtimeSinceStartup, at which each treasure receipt id was first offered; an
        /// acknowledgement removes the entry.
        /// </summary>
        private static readonly Dictionary<string, float> offeredSince = new Dictionary<string, float>();
        /// <summary>
        /// Filled by the writer thread after each journal append and drained by Tick on the main
        /// thread, where the RPC is invoked; Treasures holds a log summary only when the append
        /// added events.
        /// </summary>
        private static readonly ConcurrentQueue<(ZRpc Peer, List<string> Ids, string Treasures)> written = new ConcurrentQueue<(ZRpc, List<string>, string)>();
        /// <summary>
        /// MaxDepth caps JSON nesting for incoming batches and acknowledgements alike.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { MaxDepth = 8 };
        private static ZNet network;
        private static ItemActivityOutbox outbox;
        private static ItemActivityJournal journal;
        private static ItemActivityWriter writer;
        private static TreasureReceipts treasures;
        private static TreasureRecordingStart recordingStart;
        private static string outboxPath, treasuresPath;
        private static long character, world, treasuresWorld, treasuresPlayer;
        private static float nextSend, nextSave, nextError, nextTreasureSend;

        internal static bool Enabled => Plugin.ItemActivityEnabled.Value && CharacterCheckpoints.Available;
        /// <summary>
        /// True only while the outbox belongs to the current network instance, local character and
        /// world; Record drops every event otherwise, except session-start.
        /// </summary>
        internal static bool Active => Enabled && outbox != null && Player.m_localPlayer != null && network == ZNet.instance && character == Player.m_localPlayer.GetPlayerID() && world == network.GetWorldUID();
        /// <summary>
        /// Gives each world id its own journal folder under the private save directory.
        /// </summary>
        internal static string JournalDirectory => Path.Combine(CharacterCheckpoints.PrivateSaveDirectory(), "item-activity", ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture));

        internal static void Initialize(ManualLogSource log)
        {
            logger = log;
        }

        /// <summary>
        /// Created on first use; Tick reads the backing field directly, so draining errors never
        /// creates a writer.
        /// </summary>
        private static ItemActivityWriter Writer => writer ?? (writer = new ItemActivityWriter(256));

        /// <summary>
        /// Runs after each new connection: the server listens for event batches from every peer,
        /// and a client listens for acknowledgements only on its server peer.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void Register(ZNet __instance, ZNetPeer peer)
        {
            if (!CharacterCheckpoints.Available) return;
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<string>(EventsRpc, (rpc, payload) => Receive(rpc, payload));
            }
            else if (peer.m_server)
            {
                peer.m_rpc.Register<string>(AckRpc, (rpc, payload) =>
                {
                    // Acknowledgements that arrive on any other connection are ignored.
                    if (!Enabled || ZNet.instance.GetServerPeer()?.m_rpc != rpc) return;
                    try
                    {
                        // The 4096-character cap still fits a full ack of 32 N-format ids, which
                        // takes about 1,121 characters of JSON.
                        if (payload == null || payload.Length > 4096) throw new InvalidDataException("Invalid item activity acknowledgement.");
                        List<string> ids = JsonConvert.DeserializeObject<List<string>>(payload, Json);
                        // Both stores get the same id list, because an acknowledgement does not
                        // say which kind of batch it answers.
                        if (Active) outbox.Acknowledge(ids);
                        // Overdue tracking is cleared only when at least one treasure receipt was
                        // acknowledged.
                        if (treasures != null && treasures.Acknowledge(ids) > 0)
                        {
                            overdue.ExceptWith(ids);
                            foreach (string id in ids) offeredSince.Remove(id);
                        }
                    }
                    catch (Exception error) { Error(error); }
                });
            }
        }

        /// <summary>
        /// Returns the cached store while world and player both match, and otherwise loads the
        /// store from world-player.treasure.json. Switching while receipts are unsaved logs an
        /// error, because Tick only ever retries the current store.
        /// </summary>
        private static TreasureReceipts Treasures(long worldId, long playerId)
        {
            if (treasures != null && worldId == treasuresWorld && playerId == treasuresPlayer) return treasures;
            string path = Path.Combine(Paths.BepInExRootPath, "item-activity-state", worldId.ToString(CultureInfo.InvariantCulture) + "-" + playerId.ToString(CultureInfo.InvariantCulture) + ".treasure.json");
            if (path == treasuresPath && treasures != null) return treasures;
            if (treasures != null && treasures.Unsaved) logger?.LogError("Private item activity: " + treasures.Pending.Count + " treasure discovery receipt(s) could not be saved before the character or world changed.");
            treasures = null; treasuresPath = path; treasuresWorld = worldId; treasuresPlayer = playerId;
            treasures = new TreasureReceipts(path);
            if (treasures.Unreadable != null) logger?.LogError("Private item activity: unreadable treasure discovery receipts were kept aside as " + treasures.Unreadable);
            return treasures;
        }

        /// <summary>Saves one successful find locally before trying the server.</summary>
        internal static void RecordTreasure(TreasureDiscovery treasure, Vector3 at, string source, string detail)
        {
            Player player = Player.m_localPlayer;
            // Finds are stored only on a client with a local player; a dedicated server never
            // records one itself.
            if (!Enabled || player == null || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                logger?.LogError("Private item activity: a " + treasure.Biome + " treasure find was not recorded because recording is unavailable.");
                return;
            }
            var activity = new ItemActivityEvent
            {
                Id = Guid.NewGuid().ToString("N"), At = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                World = ZNet.instance.GetWorldUID(), Character = player.GetPlayerID(), Action = "treasure", Count = 1,
                Position = at.x.ToString("0") + "," + at.y.ToString("0") + "," + at.z.ToString("0"),
                Biome = ItemActivityRules.Clip(Heightmap.FindBiome(at).ToString(), 20), Source = ItemActivityRules.Clip(source, 120),
                Detail = ItemActivityRules.Clip(detail, 400), Treasure = treasure
            };
            // The store is picked by the event's own world and character, which is the same store
            // Tick later sends from.
            TreasureReceipts catalog = Treasures(activity.World, activity.Character);
            try
            {
                // Add returns false for a find that is already waiting; if the save throws, the
                // receipt stays in memory and Tick tries Save again while Unsaved is set.
                bool newDiscovery = catalog.Add(activity);
                logger?.LogInfo("Treasure discovery " + (newDiscovery ? "recorded" : "already waiting for the server") + ": " + treasure.Biome + " " + (treasure.Interval + 1) + (treasure.Owner == 0L ? ", without an owner: " + detail : "."));
            }
            catch (Exception error) { logger?.LogError("Private item activity: a treasure discovery receipt could not be saved and stays pending in memory: " + error.GetBaseException().Message); }
        }

        /// <summary>
        /// On a dedicated server, saves the recording start and sends queued acknowledgements. On a
        /// client, resends treasure receipts every 5 seconds and outbox events every 2 seconds.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled || ZNet.instance == null) return;
            while (writer != null && writer.TakeError(out var asynchronous)) Error(asynchronous);
            // A new network instance drops every cached session object, including the per-peer
            // limiters, so all of them are rebuilt for the new connection.
            if (network != ZNet.instance)
            {
                network = ZNet.instance;
                journal = null;
                outbox = null;
                outboxPath = null;
                character = world = 0L;
                recordingStart = null;
                batchLimits.Clear();
            }
            if (network.IsDedicated())
            {
                // Saved once per network instance, and required before Receive accepts treasure
                // events; on failure the field stays null and the next Tick tries again.
                if (recordingStart == null && network.GetWorldUID() != 0L)
                {
                    try
                    {
                        recordingStart = TreasureRecordingStart.Record(JournalDirectory, network.GetWorldUID(), network.GetWorldName(), "1.45.2", DateTime.UtcNow);
                        logger?.LogInfo("Treasure discovery recording for this world began " + recordingStart.Activated + " with Progression Fix " + recordingStart.Recorder + ".");
                    }
                    catch (Exception error) { Error(error); }
                }
                // Sends each acknowledgement made on the writer thread; peers that disconnected in
                // the meantime are skipped.
                while (written.TryDequeue(out var resolved))
                {
                    if (resolved.Treasures != null) logger?.LogInfo("Recorded treasure discovery receipt(s): " + resolved.Treasures);
                    if (resolved.Peer.IsConnected()) resolved.Peer.Invoke(AckRpc, JsonConvert.SerializeObject(resolved.Ids));
                }
                return;
            }
            // Nothing is sent and no outbox is switched until there is a local player and a
            // connected server peer.
            if (Player.m_localPlayer == null || network.GetServerPeer()?.m_rpc.IsConnected() != true) return;
            try
            {
                Player player = Player.m_localPlayer;
                long localCharacter = player.GetPlayerID();
                if (localCharacter == 0L) return;
                float now = Time.realtimeSinceStartup;
                // The store is looked up on every tick, so a change of character or world moves to
                // that pair's receipts.
                TreasureReceipts pendingTreasures = Treasures(network.GetWorldUID(), localCharacter);
                if (pendingTreasures.Unsaved)
                {
                    try { pendingTreasures.Save(); logger?.LogInfo("Pending treasure discovery receipts are saved again."); }
                    catch (Exception error) { Error(error); }
                }
                // Treasure receipts are resent every 5 seconds until acknowledged, with at most
                // BatchSize per send.
                if (pendingTreasures.Pending.Count > 0 && now >= nextTreasureSend)
                {
                    nextTreasureSend = now + 5f;
                    network.GetServerPeer().m_rpc.Invoke(EventsRpc, JsonConvert.SerializeObject(pendingTreasures.Pending.Take(BatchSize).ToList()));
                    foreach (var activity in pendingTreasures.Pending)
                    {
                        // Keeps the first-offer time for each id; 60 seconds without an
                        // acknowledgement logs the id once, because overdue.Add returns false on
                        // repeats.
                        if (!offeredSince.TryGetValue(activity.Id, out float first)) offeredSince[activity.Id] = first = now;
                        if (now - first > 60f && overdue.Add(activity.Id)) logger?.LogError("Private item activity: the server has not accepted the " + activity.Treasure.Biome + " treasure discovery receipt " + activity.Id + " for a minute; it stays pending.");
                    }
                }
                // The outbox file is world-player.dat, so a change of character or world yields a
                // new path and a new outbox.
                string currentPath = outboxPath == null || localCharacter != character || network.GetWorldUID() != world
                    ? Path.Combine(Paths.BepInExRootPath, "item-activity-state", network.GetWorldUID().ToString(CultureInfo.InvariantCulture) + "-" + localCharacter.ToString(CultureInfo.InvariantCulture) + ".dat")
                    : outboxPath;
                // Character and world are set before session-start is recorded, because Record
                // stamps each event with them.
                if (currentPath != outboxPath)
                {
                    outbox = new ItemActivityOutbox(currentPath, Capacity);
                    outboxPath = currentPath;
                    character = localCharacter;
                    world = network.GetWorldUID();
                    Record("session-start", null, 0, 0, null, false, null, null, null);
                    if (outbox.Unreadable != null)
                    {
                        logger?.LogError("Private item activity: the unreadable unsent backlog was kept aside as " + outbox.Unreadable);
                        Record("gap", null, 0, 0, null, false, null, null, "unsent events from an earlier session were lost because their saved backlog was unreadable");
                    }
                    ItemActivity.BeginSession(player);
                }
                // Dropped events become a single gap event once the backlog has room, so the gap
                // itself can still be stored; for example, 12 dropped events give one gap with
                // Count 12.
                if (outbox.Lost > 0 && outbox.Pending.Count < Capacity) { int lost = outbox.TakeLost(); Record("gap", null, lost, 0, null, false, null, null, lost + " events were not recorded while the unsent backlog was full"); }
                // Saves at most once every 2 seconds from a snapshot, so the writer thread never
                // reads the live outbox while Tick keeps adding to it; nextSave moves forward even
                // when the writer refuses the job.
                if (outbox.Changed && now >= nextSave)
                {
                    var copy = outbox.Copy();
                    string path = outboxPath;
                    if (!Writer.Post(() => ItemActivityOutbox.Save(path, copy))) Error(new IOException("The item activity writer is busy."));
                    nextSave = now + 2;
                }
                // Events stay pending until acknowledged and are resent every 2 seconds; with 70
                // pending, each send carries the first 32.
                if (now < nextSend || outbox.Pending.Count == 0) return;
                nextSend = now + 2;
                string payload = JsonConvert.SerializeObject(outbox.Pending.Take(BatchSize).ToList());
                network.GetServerPeer().m_rpc.Invoke(EventsRpc, payload);
            }
            catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// Adds one event to the outbox, stamped with the cached world and character and with its
        /// text fields clipped; the position defaults to the local player's.
        /// </summary>
        internal static void Record(string action, string item, int count, int quality, string tracking, bool begins, string source, string origin = null, string detail = null, Vector3? at = null)
        {
            if (!Active && action != "session-start") return;
            Vector3 position = at ?? Player.m_localPlayer.transform.position;
            var record = new ItemActivityEvent
            {
                Id = Guid.NewGuid().ToString("N"), At = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                World = world, Character = character, Action = action, Item = ItemActivityRules.Clip(item, 80), Count = count,
                Quality = quality, Tracking = tracking, Begins = begins,
                Position = position.x.ToString("0") + "," + position.y.ToString("0") + "," + position.z.ToString("0"),
                Biome = ItemActivityRules.Clip(Heightmap.FindBiome(position).ToString(), 20), Source = ItemActivityRules.Clip(source, 120),
                Origin = ItemActivityRules.Clip(origin, 160), Detail = ItemActivityRules.Clip(detail, 400)
            };
            // Outbox failures go through Error, which is rate-limited.
            try { outbox.Add(record); }
            catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// The server keeps one rate limiter per sender connection.
        /// </summary>
        private static readonly Dictionary<ZRpc, ItemActivityBatchLimit> batchLimits = new Dictionary<ZRpc, ItemActivityBatchLimit>();

        /// <summary>
        /// Every failed check throws, so the batch is dropped, logged and never acknowledged, and
        /// the client's copy stays pending.
        /// </summary>
        private static void Receive(ZRpc rpc, string payload)
        {
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
            try
            {
                if (payload == null || payload.Length > 65536) throw new InvalidDataException("Invalid item activity batch size.");
                if (!batchLimits.TryGetValue(rpc, out var limit))
                {
                    // Limiters of disconnected peers are pruned only when a new peer sends its
                    // first batch.
                    foreach (ZRpc retired in batchLimits.Keys.Where(other => !other.IsConnected()).ToList()) batchLimits.Remove(retired);
                    batchLimits.Add(rpc, limit = new ItemActivityBatchLimit());
                }
                if (!limit.TryAccept(Time.realtimeSinceStartup)) throw new InvalidDataException("Item activity batches arrived too quickly.");
                // The sender's authenticated character id is checked against every event, together
                // with the world id.
                if (!CharacterCheckpoints.PrivatePeerIdentity(rpc, out string account, out string player, out long authenticated)) throw new InvalidDataException("Item activity sender has no authenticated character.");
                List<ItemActivityEvent> items = JsonConvert.DeserializeObject<List<ItemActivityEvent>>(payload, Json);
                if (items == null || items.Count == 0 || items.Count > BatchSize) throw new InvalidDataException("Invalid item activity batch.");
                foreach (var item in items) ItemActivityRules.ValidateIdentity(item, ZNet.instance.GetWorldUID(), authenticated);
                List<ItemActivityEvent> found = items.Where(item => item.Action == "treasure").ToList();
                // Treasure events that arrive before the recording start exists are rejected whole
                // and stay pending on the client.
                if (found.Count > 0 && recordingStart == null) throw new InvalidDataException("Treasure discoveries arrived before this world's recording start was saved.");
                string treasures = found.Count == 0 ? null : player + ": " + string.Join(", ", found.Select(item => item.Treasure.Biome + " " + (item.Treasure.Interval + 1) + (item.Treasure.Owner == 0L ? " without an owner" : "") + " (" + item.Id + ")"));
                if (journal == null) journal = new ItemActivityJournal(JournalDirectory);
                // Captures the journal now, so the background write still reaches this world's
                // journal if Tick later resets the field.
                var target = journal;
                List<string> ids = items.Select(item => item.Id).ToList();
                // The acknowledgement covers every id even when Append adds nothing, so a resent
                // batch is still acknowledged; the treasure log line is kept only when events were
                // added.
                if (!Writer.Post(() =>
                {
                    int added = target.Append(account, player, items, DateTime.UtcNow);
                    written.Enqueue((rpc, ids, added > 0 ? treasures : null));
                })) throw new IOException("The item activity writer is busy.");
            }
            catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// Before shutdown, records session-end and saves a snapshot, waiting at most 2 seconds for
        /// the writer; if the writer is busy, the save runs on this thread instead.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Shutdown")]
        [HarmonyPrefix]
        private static void SaveOnLogout()
        {
            try
            {
                if (!Active) return;
                Record("session-end", null, 0, 0, null, false, null, null, null);
                var copy = outbox.Copy();
                string path = outboxPath;
                using (var done = new ManualResetEventSlim())
                {
                    // The finally block sets done, so a failed save does not hold the wait for the
                    // full 2 seconds.
                    if (Writer.Post(() => { try { ItemActivityOutbox.Save(path, copy); } finally { done.Set(); } })) done.Wait(2000);
                    else ItemActivityOutbox.Save(path, copy);
                }
            }
            catch (Exception error) { Error(error); }
        }

        /// <summary>
        /// Logs at most one error every 10 seconds; errors inside that window are dropped, not
        /// delayed.
        /// </summary>
        internal static void Error(Exception error)
        {
            if (Time.realtimeSinceStartup < nextError) return;
            nextError = Time.realtimeSinceStartup + 10;
            logger?.LogError("Private item activity: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Token bucket per sender: up to 10 batches at once, refilled at 10 per second.
    /// </summary>
    internal sealed class ItemActivityBatchLimit
    {
        private const double BurstCapacity = 10, BatchesPerSecond = 10;
        private double availableBatches = BurstCapacity, previousSeconds;

        internal bool TryAccept(double elapsedSeconds)
        {
            // Refill grows with elapsed time up to the cap: a burst of 10 empties the bucket, and
            // 0.25 seconds later it holds 2.5, enough for two more batches. Max(0, ...) stops a
            // clock that goes backwards from removing tokens, and the first call starts from 0
            // seconds, so it normally fills to the cap.
            availableBatches = Math.Min(BurstCapacity, availableBatches + (Math.Max(0, elapsedSeconds - previousSeconds) * BatchesPerSecond));
            previousSeconds = elapsedSeconds;
            if (availableBatches < 1) return false;
            availableBatches--;
            return true;
        }
    }
}
