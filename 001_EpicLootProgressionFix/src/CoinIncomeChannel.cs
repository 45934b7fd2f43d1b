/*
 * Carries currency receipts from the player's client to a dedicated server and records each one
 * exactly once. On the client, Record queues a receipt in a per-world, per-character outbox file,
 * and Tick saves that outbox and sends up to 24 pending receipts every two seconds. On the server,
 * Receive checks the batch, appends only unseen receipts to the per-world journal and acknowledges
 * every id it was sent. Acknowledge then drops those ids from the outbox. A receipt stays in the
 * outbox and is resent until it is acknowledged, and the journal's key of account and id turns
 * resends into no-ops.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class CoinIncomeChannel
    {
        private const string EventsRpc = "ProgressionFix.CoinIncome.Events.1";
        private const string AckRpc = "ProgressionFix.CoinIncome.Ack.1";
        private static ManualLogSource logger;
        private static ZNet network;
        private static CoinIncomeOutbox outbox;
        private static CoinIncomeJournal journal;
        private static string outboxPath;
        private static long character;
        private static long world;
        private static float nextSend;
        private static float nextError;
        /// <summary>
        /// Time each server-side connection last sent a batch, used to reject batches that arrive
        /// less than 0.1 s apart; Receive drops closed connections, and Tick clears it whenever the
        /// network instance changes.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> lastBatch = new Dictionary<ZRpc, float>();
        internal static bool Flushing;
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { MaxDepth = 8 };
        /// <summary>
        /// True when there is nothing left to deliver, including whenever the channel is inactive.
        /// </summary>
        internal static bool Drained { get { return !Active || outbox.Pending.Count == 0; } }
        internal static bool Enabled { get { return Plugin.CoinIncomeEnabled.Value && CharacterCheckpoints.Available; } }
        /// <summary>
        /// Requires the outbox to belong to the current network instance, the current player id and
        /// the current world, so receipts are never filed under a session that has been left.
        /// </summary>
        internal static bool Active { get { return Enabled && outbox != null && Player.m_localPlayer != null && ReferenceEquals(network, ZNet.instance) && character == Player.m_localPlayer.GetPlayerID() && world == network.GetWorldUID(); } }
        /// <summary>
        /// One JSON-lines journal per world, named by the invariant-culture world id, e.g. world 42
        /// gives coin-income/42.jsonl.
        /// </summary>
        internal static string JournalPath { get { return Path.Combine(CharacterCheckpoints.PrivateSaveDirectory(), "coin-income", ZNet.instance.GetWorldUID().ToString(NumberFormatInfo.InvariantInfo) + ".jsonl"); } }
        internal static void Initialize(ManualLogSource log) { logger = log; }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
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
                    // Ignores acknowledgements that arrive while the outbox is not current or that
                    // come over any connection other than the server's.
                    if (!Active || !ReferenceEquals(ZNet.instance.GetServerPeer()?.m_rpc, rpc)) return;
                    try
                    {
                        if (payload == null || payload.Length > 4096) throw new InvalidDataException("Invalid currency acknowledgement.");
                        // A JSON null payload gives a null list, and Acknowledge then throws; the
                        // error is logged and nothing is removed.
                        outbox.Acknowledge(JsonConvert.DeserializeObject<List<string>>(payload, Json));
                    }
                    catch (Exception error) { Error(error); }
                });
            }
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
        [HarmonyPostfix]
        private static void MenuShown()
        { if (!network) network = null; }

        internal static void Tick()
        {
            if (!Enabled || ZNet.instance == null) return;
            // A new network instance means a new session, so every cached handle is dropped before
            // anything is sent.
            if (!ReferenceEquals(network, ZNet.instance))
            {
                network = ZNet.instance;
                journal = null;
                outbox = null;
                outboxPath = null;
                character = world = 0;
                lastBatch.Clear();
            }
            if (Player.m_localPlayer == null || network.GetServerPeer()?.m_rpc.IsConnected() != true) return;
            try
            {
                var player = Player.m_localPlayer;
                var id = player.GetPlayerID();
                if (id == 0) return;
                // Builds the outbox path from the world and player ids, e.g. world 42 and player 7
                // give coin-income-state/42-7.dat; the path is rebuilt only when either id differs
                // from the cached one.
                var nextPath = outboxPath == null || id != character || network.GetWorldUID() != world
                    ? Path.Combine(Paths.BepInExRootPath, "coin-income-state", network.GetWorldUID().ToString(NumberFormatInfo.InvariantInfo) + "-" + id.ToString(NumberFormatInfo.InvariantInfo) + ".dat")
                    : outboxPath;
                if (nextPath != outboxPath)
                {
                    // Checked before the constructor runs, because the constructor never creates
                    // the file and only the Save below does.
                    bool opening = !File.Exists(nextPath);
                    try { outbox = new CoinIncomeOutbox(nextPath); }
                    catch (Exception error) when (error is InvalidDataException || error is JsonException)
                    {
                        // The whole-file replacement was interrupted or corrupted. Preserve the evidence
                        // and refuse to guess whether a partial batch was delivered.
                        string evidence = nextPath + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                        // Moves the corrupt file aside so the new outbox starts empty, rather than
                        // resending or dropping receipts it cannot read.
                        File.Move(nextPath, evidence);
                        logger?.LogError("Private coin income: the unreadable unsent receipts were kept aside as " + evidence);
                        outbox = new CoinIncomeOutbox(nextPath);
                    }
                    // These fields have to be set before the opening receipts are recorded,
                    // because Record does nothing unless Active, and Active compares them with the
                    // live player and world.
                    outboxPath = nextPath;
                    character = id;
                    world = network.GetWorldUID();
                    foreach (var item in player.GetInventory().GetAllItems()) if (CoinIncome.IsCurrency(item)) CoinIncome.SetPending(item, 0);
                    // Only a brand-new outbox records the current coin and token counts as opening
                    // receipts, so the server's journal begins with the balance the character
                    // already held.
                    if (opening)
                    {
                        foreach (var name in new[] { "Coins", "GoldBountyToken" })
                        {
                            int count = CoinIncome.Count(player.GetInventory(), name);
                            if (count > 0) Record(name, count, "opening", "opening balance", null);
                        }
                    }
                    // Writes the file immediately, so a later restart finds it and does not record
                    // the opening balance again.
                    outbox.Save();
                }
                if (Time.realtimeSinceStartup < nextSend) return;
                // Flushing shortens the send interval from 2 s to 0.2 s, so the outbox drains
                // faster.
                nextSend = Time.realtimeSinceStartup + (Flushing ? 0.2f : 2f);
                // Saves before sending, so every receipt on the wire is also on disk; after a
                // crash it is resent, and the journal skips it as a replay.
                outbox.Save();
                if (outbox.Pending.Count > 0)
                    network.GetServerPeer().m_rpc.Invoke(EventsRpc, JsonConvert.SerializeObject(outbox.Pending.Take(24).ToList()));
            }
            catch (Exception error) { Error(error); }
        }

        internal static void Record(string currency, int amount, string kind, string source, string reference)
        {
            // Receipts with zero or negative amounts, and any recorded while the outbox is not
            // current, are dropped without error.
            if (!Active || amount <= 0) return;
            var item = new CoinIncomeEvent
            {
                Id = Guid.NewGuid().ToString("N"), At = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                World = world, Character = character, Currency = currency, Amount = amount,
                Kind = kind, Source = source, Reference = reference
            };
            // If validation fails, for example because of an unknown kind, the receipt is not
            // queued and only the throttled error is logged.
            try { outbox.Add(item); }
            catch (Exception error) { Error(error); }
        }

        private static void Receive(ZRpc rpc, string payload)
        {
            // Only a dedicated server accepts batches.
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
            try
            {
                if (payload == null || payload.Length > 32 * 1024) throw new InvalidDataException("Invalid currency batch size.");
                // The timestamp is stored before the later checks, so a rejected batch still
                // starts a new 0.1 s wait for that connection.
                if (lastBatch.TryGetValue(rpc, out float previous) && Time.realtimeSinceStartup - previous < 0.1f) throw new InvalidDataException("Currency batches arrived too quickly.");
                lastBatch[rpc] = Time.realtimeSinceStartup;
                // Connections that have closed are forgotten, so the map holds only live senders.
                foreach (var stale in lastBatch.Keys.Where(key => !ReferenceEquals(key, rpc) && !key.IsConnected()).ToList()) lastBatch.Remove(stale);
                if (!CharacterCheckpoints.PrivatePeerIdentity(rpc, out string account, out string player, out long authenticated))
                    throw new InvalidDataException("Currency sender has no authenticated character.");
                var batch = JsonConvert.DeserializeObject<List<CoinIncomeEvent>>(payload, Json);
                if (batch == null || batch.Count == 0 || batch.Count > 24) throw new InvalidDataException("Invalid currency batch.");
                // One receipt for another world or character rejects the whole batch, and with no
                // acknowledgement the client keeps resending it.
                foreach (var item in batch) CoinIncomeRules.ValidateIdentity(item, ZNet.instance.GetWorldUID(), authenticated);
                // Opened lazily on the first batch, which loads every earlier record so that
                // replays can be detected.
                if (journal == null) journal = new CoinIncomeJournal(JournalPath);
                // A failed write may leave part of the batch on disk, so the journal is read again
                // before the next batch, which sets aside an incomplete last line and counts the
                // complete ones as seen.
                try { journal.Append(account, player, batch); }
                catch (IOException) { journal = null; throw; }
                // Acknowledges every id in the batch, including replays the journal skipped, so
                // the client clears them all.
                rpc.Invoke(AckRpc, JsonConvert.SerializeObject(batch.Select(item => item.Id).ToList()));
            }
            catch (Exception error) { Error(error); }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
        [HarmonyPrefix]
        private static void SaveOnLogout()
        {
            // Saves any receipts or acknowledgements that changed since the last Tick before the
            // game shuts down.
            try { outbox?.Save(); }
            catch (Exception error) { Error(error); }
        }

        internal static void Error(Exception error)
        {
            // Logs at most one error every 10 s; errors inside that window are dropped.
            if (Time.realtimeSinceStartup < nextError) return;
            nextError = Time.realtimeSinceStartup + 10f;
            logger?.LogError("Private coin income: " + error.GetBaseException().Message);
        }
    }

    internal sealed class CoinIncomeEvent
    {
        public string Id, At, Currency, Kind, Source, Reference;
        public long World, Character;
        public int Amount;
    }

    internal sealed class CoinIncomeRecord
    {
        public int Version = 1;
        public string Account, Player, Received;
        public CoinIncomeEvent Event;
    }

    internal static class CoinIncomeRules
    {
        internal static bool Currency(string name) { return name == "Coins" || name == "GoldBountyToken"; }
        /// <summary>
        /// Works out how much of a stack is still uncredited. With no saved value, a picked-up
        /// stack gives 0 and any other stack gives its size, e.g. 5. A saved "3" with stack 5 gives
        /// 3, and "8" gives 5. NumberStyles.None rejects signs, so "-1" throws.
        /// </summary>
        internal static int Pending(int stack, bool pickedUp, string saved)
        {
            if (saved == null) return pickedUp ? 0 : Math.Max(0, stack);
            if (!int.TryParse(saved, NumberStyles.None, CultureInfo.InvariantCulture, out int pending) || pending < 0)
                throw new InvalidDataException("Invalid uncredited currency quantity.");
            return Math.Min(Math.Max(0, stack), pending);
        }
        internal static void Validate(CoinIncomeEvent item)
        {
            // Because && binds tighter than ||, the kind checks form a single clause. Reference
            // may be null, Source may not, and the timestamp must parse in round-trip form as UTC.
            if (item == null || !Guid.TryParseExact(item.Id, "N", out _) || item.World == 0 || item.Character == 0 || !Currency(item.Currency) || item.Amount <= 0 ||
                item.Source == null || item.Source.Length > 80 || (item.Reference?.Length ?? 0) > 240 ||
                item.Kind != "income" && item.Kind != "transfer-in" && item.Kind != "transfer-out" && item.Kind != "refund" && item.Kind != "spend" &&
                item.Kind != "opening" && item.Kind != "unclassified" && item.Kind != "shortfall" ||
                !DateTime.TryParseExact(item.At, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestamp) || timestamp.Kind != DateTimeKind.Utc)
                throw new InvalidDataException("Invalid private currency event.");
        }
        internal static void ValidateIdentity(CoinIncomeEvent item, long world, long character)
        {
            Validate(item);
            if (item.World != world || item.Character != character) throw new InvalidDataException("Currency event belongs to another world or character.");
        }
    }

    internal sealed class CoinIncomeJournal
    {
        private readonly string path;
        private readonly Dictionary<string, CoinIncomeRecord> seen = new Dictionary<string, CoinIncomeRecord>();
        /// <summary>
        /// Rebuilds the set of seen receipts from the existing journal; a malformed or duplicate
        /// line throws, which leaves the journal unopened so Receive fails on every batch.
        /// </summary>
        internal CoinIncomeJournal(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (var text in WholeFile.CompleteLines(path))
            {
                var record = JsonConvert.DeserializeObject<CoinIncomeRecord>(text);
                if (record == null || record.Version != 1 || string.IsNullOrEmpty(record.Account))
                    throw new InvalidDataException("Invalid private currency journal record.");
                CoinIncomeRules.Validate(record.Event);
                // Keys are scoped by account, so the same receipt id from two accounts is two
                // separate records.
                var key = record.Account + ":" + record.Event.Id;
                if (seen.ContainsKey(key)) throw new InvalidDataException("Duplicate currency journal record.");
                seen.Add(key, record);
            }
        }
        internal void Append(string account, string player, IEnumerable<CoinIncomeEvent> items)
        {
            var fresh = new List<KeyValuePair<string, CoinIncomeRecord>>();
            foreach (var item in items)
            {
                CoinIncomeRules.Validate(item);
                var key = account + ":" + item.Id;
                // A receipt already in the journal or earlier in the same batch is a replay, and
                // it is accepted only if its serialized contents are identical.
                if (seen.TryGetValue(key, out var previous) || fresh.Any(entry => entry.Key == key))
                {
                    var contents = previous?.Event ?? fresh.First(entry => entry.Key == key).Value.Event;
                    if (JsonConvert.SerializeObject(contents) != JsonConvert.SerializeObject(item))
                        throw new InvalidDataException("Replayed currency event changed its contents.");
                } else fresh.Add(new KeyValuePair<string, CoinIncomeRecord>(key, new CoinIncomeRecord
                {
                    Account = account, Player = player, Received = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), Event = item
                }));
            }
            // A batch made up only of replays writes nothing.
            if (fresh.Count == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // All new records go out in a single write, and a throw earlier in the loop means none
            // of the batch is written.
            byte[] bytes = Encoding.UTF8.GetBytes(string.Concat(fresh.Select(entry => JsonConvert.SerializeObject(entry.Value) + "\n")));
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                stream.Write(bytes, 0, bytes.Length);
            // Marked as seen only after the write returns, so a failed write lets the resent batch
            // try again.
            foreach (var entry in fresh) seen.Add(entry.Key, entry.Value);
        }
    }

    internal sealed class CoinIncomeOutbox
    {
        private readonly string path;
        internal List<CoinIncomeEvent> Pending { get; private set; }
        /// <summary>
        /// Starts as true so the first Save writes the file even when the outbox is empty.
        /// </summary>
        private bool changed = true;
        internal CoinIncomeOutbox(string path)
        {
            this.path = path;
            // A file holding JSON null gives a null list, which is reported as invalid; malformed
            // JSON throws JsonException, which Tick also handles.
            Pending = File.Exists(path) ? JsonConvert.DeserializeObject<List<CoinIncomeEvent>>(File.ReadAllText(path)) : new List<CoinIncomeEvent>();
            if (Pending == null) throw new InvalidDataException("Invalid private currency outbox.");
            foreach (var item in Pending) CoinIncomeRules.Validate(item);
        }
        internal void Add(CoinIncomeEvent item) { CoinIncomeRules.Validate(item); Pending.Add(item); changed = true; }
        internal void Save()
        {
            if (!changed) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Pending)), false);
            changed = false;
        }
        internal void Acknowledge(IEnumerable<string> ids)
        {
            var accepted = new HashSet<string>(ids);
            // Unknown ids are ignored, and the file is marked for saving only if something was
            // actually removed.
            changed |= Pending.RemoveAll(item => accepted.Contains(item.Id)) > 0;
        }
    }
}
