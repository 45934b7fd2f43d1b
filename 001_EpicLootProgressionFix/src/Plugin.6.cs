/*
 * Tracks coin and bounty token gains on the client and delivers them to a dedicated server's
 * journal with at-least-once delivery. Record validates each event and stores it in a per-world,
 * per-character outbox file. Tick sends the oldest 24 pending events to the server every 2
 * seconds, or every 0.2 seconds while Flushing. Receive checks the sender and each event, appends
 * them to a per-world JSONL journal and acknowledges their ids. Acknowledge then removes those ids
 * from the outbox. Resent events that are already in the journal with identical content are
 * acknowledged again without writing a second line.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable CS0618
using Jotunn.Extensions;
using Jotunn.Managers;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class CoinIncomeChannel
{
    private const string EventsRpc = "ProgressionFix.CoinIncome.Events.1";
    private const string AckRpc = "ProgressionFix.CoinIncome.Ack.1";
    /// <summary>
    /// Time each connection last sent a batch, so Receive can reject batches that arrive less than
    /// 0.1 seconds apart.
    /// </summary>
    private static readonly Dictionary<ZRpc, float> lastBatch = new();
    /// <summary>
    /// Caps nesting when reading JSON from the network. Client and server payloads are only flat
    /// lists, so deeper input is treated as hostile.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new() { MaxDepth = 8 };
    private static ManualLogSource logger;
    private static ZNet network;
    private static CoinIncomeOutbox outbox;
    private static CoinIncomeJournal journal;
    private static string outboxPath;
    private static long character;
    private static long world;
    private static float nextSend;
    private static float nextError;
    internal static bool Flushing;

    /// <summary>
    /// Code that waits for delivery can treat an inactive channel as drained, so it does not wait
    /// forever after a disconnect or character change.
    /// </summary>
    internal static bool Drained => !Active || outbox.Pending.Count == 0;
    /// <summary>
    /// Recording and acknowledgements are accepted only while the open outbox still matches the
    /// current ZNet instance, the local character id and the world UID. This keeps events from
    /// landing in another character's file.
    /// </summary>
    internal static bool Active => Plugin.CoinIncomeEnabled.Value && outbox != null && Player.m_localPlayer != null && network == ZNet.instance && character == Player.m_localPlayer.GetPlayerID() && world == network.GetWorldUID();
    internal static string JournalPath => Path.Combine(CharacterCheckpoints.PrivateSaveDirectory(), "coin-income", ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ".jsonl");

    internal static void Initialize(ManualLogSource log) => logger = log;

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPostfix]
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        // The server handles events from every peer. A client listens for acknowledgements only on
        // its connection to the server.
        if (__instance.IsServer())
            peer.m_rpc.Register<string>(EventsRpc, (rpc, payload) => Receive(rpc, payload));
        else if (peer.m_server)
            peer.m_rpc.Register<string>(AckRpc, (rpc, payload) =>
            {
                // Ignores acknowledgements that arrive from any other connection or after the
                // outbox has changed.
                if (!Active || ZNet.instance.GetServerPeer()?.m_rpc != rpc) return;
                try
                {
                    if (payload == null || payload.Length > 4096) throw new InvalidDataException("Invalid currency acknowledgement.");
                    // A JSON "null" payload deserializes to null. Acknowledge then fails to build
                    // its set, and Error logs the exception.
                    outbox.Acknowledge(JsonConvert.DeserializeObject<List<string>>(payload, Json));
                }
                catch (Exception error) { Error(error); }
            });
    }

    internal static void Tick()
    {
        if (!Plugin.CoinIncomeEnabled.Value || ZNet.instance == null) return;
        // A new ZNet instance means a new session. Dropping every cached object forces the outbox
        // to be reopened and the journal to be reloaded.
        if (network != ZNet.instance) { network = ZNet.instance; journal = null; outbox = null; outboxPath = null; character = world = 0; lastBatch.Clear(); }
        if (Player.m_localPlayer == null || network.GetServerPeer()?.m_rpc.IsConnected() != true) return;
        try
        {
            var player = Player.m_localPlayer;
            var path = Path.Combine(Paths.BepInExRootPath, "coin-income-state",
                network.GetWorldUID().ToString(CultureInfo.InvariantCulture) + "-" + player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ".dat");
            // Runs once per world and character pair. For example, world 123 and player 456 give
            // the file "123-456.dat".
            if (path != outboxPath)
            {
                // The file's existence is checked before the outbox constructor runs, so "opening"
                // is true only the first time this pair is seen.
                var opening = !File.Exists(path);
                outbox = new CoinIncomeOutbox(path);
                outboxPath = path;
                character = player.GetPlayerID();
                world = network.GetWorldUID();
                // Every currency stack is reset to zero pending, so amounts already carried are
                // not counted again as new pickups.
                foreach (var item in player.GetInventory().GetAllItems()) if (CoinIncome.IsCurrency(item)) CoinIncome.SetPending(item, 0);
                if (opening) foreach (var name in new[] { "Coins", "GoldBountyToken" })
                    {
                        var count = CoinIncome.Count(player.GetInventory(), name);
                        // Record needs Active, which depends on outbox, character and world being
                        // assigned above.
                        if (count > 0) Record(name, count, "opening", "opening balance", null);
                    }
                outbox.Save();
            }
            if (Time.realtimeSinceStartup < nextSend || outbox.Pending.Count == 0) return;
            // The timer is set before sending. A failure therefore waits for the next interval
            // instead of retrying every frame.
            nextSend = Time.realtimeSinceStartup + (Flushing ? 0.2f : 2);
            outbox.Save();
            // Sends at most 24 events, which matches the server's batch cap. Events stay pending
            // until an acknowledgement names them.
            network.GetServerPeer().m_rpc.Invoke(EventsRpc, JsonConvert.SerializeObject(outbox.Pending.Take(24).ToList()));
        }
        catch (Exception error) { Error(error); }
    }

    internal static void Record(string currency, int amount, string kind, string source, string reference)
    {
        // Zero or negative amounts and calls made while inactive are dropped silently.
        if (!Active || amount <= 0) return;
        var item = new CoinIncomeEvent
        {
            Id = Guid.NewGuid().ToString("N"),
            At = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            World = world,
            Character = character,
            Currency = currency,
            Amount = amount,
            Kind = kind,
            Source = source,
            Reference = reference
        };
        // If the write fails, the event is lost and only logged. Add saves immediately on success.
        try { outbox.Add(item); }
        catch (Exception error) { Error(error); }
    }

    private static void Receive(ZRpc rpc, string payload)
    {
        // Only a dedicated server journals events. Listen servers and clients ignore batches.
        if (!Plugin.CoinIncomeEnabled.Value || ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
        try
        {
            if (payload == null || payload.Length > 32 * 1024) throw new InvalidDataException("Invalid currency batch size.");
            // A fast batch is rejected without updating the timestamp. The client's next send, two
            // seconds later, passes.
            if (lastBatch.TryGetValue(rpc, out var last) && Time.realtimeSinceStartup - last < 0.1f) throw new InvalidDataException("Currency batches arrived too quickly.");
            lastBatch[rpc] = Time.realtimeSinceStartup;
            // Prunes entries for disconnected connections so the dictionary does not keep growing
            // across sessions.
            foreach (var stale in lastBatch.Keys.Where(key => key != rpc && !key.IsConnected()).ToList()) lastBatch.Remove(stale);
            if (!CharacterCheckpoints.PrivatePeerIdentity(rpc, out var account, out var player, out var sender)) throw new InvalidDataException("Currency sender has no authenticated character.");
            var batch = JsonConvert.DeserializeObject<List<CoinIncomeEvent>>(payload, Json);
            if (batch == null || batch.Count == 0 || batch.Count > 24) throw new InvalidDataException("Invalid currency batch.");
            // Each event must carry this server's world UID and the sender's authenticated
            // character. Any exception rejects the whole batch, no acknowledgement is sent, and
            // the client keeps every event in it pending.
            foreach (var item in batch) CoinIncomeRules.ValidateIdentity(item, ZNet.instance.GetWorldUID(), sender);
            if (journal == null) journal = new CoinIncomeJournal(JournalPath);
            // If a later event fails, earlier ones are already written. On resend, Append
            // recognises them by id and skips them.
            try { foreach (var item in batch) journal.Append(account, player, item); }
            catch (IOException) { journal = null; throw; }
            rpc.Invoke(AckRpc, JsonConvert.SerializeObject(batch.Select(item => item.Id).ToList()));
        }
        catch (Exception error) { Error(error); }
    }

    internal static void Error(Exception error)
    {
        // Logs at most one error per 10 seconds. Errors inside that window are discarded.
        if (Time.realtimeSinceStartup < nextError) return;
        nextError = Time.realtimeSinceStartup + 10;
        logger?.LogError("Private coin income: " + error.GetBaseException().Message);
    }
}

/// <summary>
/// Field names form the JSON wire and file format shared by the outbox, the RPC payloads and the
/// journal.
/// </summary>
internal sealed class CoinIncomeEvent
{
    public string Id;
    public string At;
    public long World;
    public long Character;
    public string Currency;
    public int Amount;
    public string Kind;
    public string Source;
    public string Reference;
}

internal sealed class CoinIncomeRecord
{
    /// <summary>
    /// Journal lines with any version other than 1 stop the journal from loading.
    /// </summary>
    public int Version = 1;
    public string Account;
    public string Player;
    public string Received;
    public CoinIncomeEvent Event;
}

internal static class CoinIncomeRules
{
    internal static bool Currency(string name) => name == "Coins" || name == "GoldBountyToken";
    /// <summary>
    /// Returns the uncredited part of a stack. With no saved value, a picked-up stack counts as 0
    /// and any other stack counts in full. A saved value must be plain digits, because
    /// NumberStyles.None rejects signs and spaces, and it is capped at the stack. For example, a
    /// stack of 30 with a saved value of "50" gives 30, and a saved value of "-1" throws.
    /// </summary>
    internal static int Pending(int stack, bool pickedUp, string saved)
    {
        if (saved == null) return pickedUp ? 0 : Math.Max(0, stack);
        if (!int.TryParse(saved, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0) throw new InvalidDataException("Invalid uncredited currency quantity.");
        return Math.Min(Math.Max(0, stack), value);
    }
    internal static void Validate(CoinIncomeEvent item)
    {
        // The timestamp must round-trip in "O" format as UTC. DateTime.UtcNow.ToString("O") ends
        // in "Z" and passes, while a local offset fails.
        if (item == null || !Guid.TryParseExact(item.Id, "N", out _) || item.World == 0 || item.Character == 0 || !Currency(item.Currency) || item.Amount <= 0 ||
            item.Source == null || item.Source.Length > 80 || item.Reference?.Length > 240 ||
            !new[] { "income", "transfer-in", "transfer-out", "refund", "spend", "opening", "unclassified", "shortfall" }.Contains(item.Kind) ||
            !DateTime.TryParseExact(item.At, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ||
            value.Kind != DateTimeKind.Utc) throw new InvalidDataException("Invalid private currency event.");
    }
    internal static void ValidateIdentity(CoinIncomeEvent item, long world, long character) { Validate(item); if (item.World != world || item.Character != character) throw new InvalidDataException("Currency event belongs to another world or character."); }
}

internal sealed class CoinIncomeJournal
{
    private readonly string path;
    private readonly Dictionary<string, CoinIncomeRecord> seen = new();
    internal CoinIncomeJournal(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        var bytes = File.ReadAllBytes(path);
        // end is the position just after the last newline, or 0 if there is none. For example,
        // "a\nb" has length 3 and end 2, so the trailing "b" is treated as a torn write.
        var end = Array.LastIndexOf(bytes, (byte)10) + 1;
        if (end != bytes.Length)
        {
            // Before the file is truncated back to its last complete line, the whole file is
            // copied to a uniquely named side file.
            File.WriteAllBytes(path + ".incomplete-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"), bytes);
            WholeFile.Replace(path, bytes.Take(end).ToArray());
        }
        foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var item = JsonConvert.DeserializeObject<CoinIncomeRecord>(line);
            // Any malformed or duplicate line throws from the constructor. Receive then stays
            // without a journal, and no events are acknowledged until the file is corrected.
            if (item == null || item.Version != 1 || string.IsNullOrEmpty(item.Account)) throw new InvalidDataException("Invalid private currency journal record.");
            CoinIncomeRules.Validate(item.Event);
            // Ids are keyed per account, so the same id from two accounts makes two separate
            // records.
            var key = item.Account + ":" + item.Event.Id;
            if (seen.ContainsKey(key)) throw new InvalidDataException("Duplicate currency journal record.");
            seen.Add(key, item);
        }
    }
    internal void Append(string account, string player, CoinIncomeEvent item)
    {
        CoinIncomeRules.Validate(item);
        var key = account + ":" + item.Id;
        // A replay with identical serialized content returns without writing, which makes resends
        // harmless. A replay with changed content is rejected.
        if (seen.TryGetValue(key, out var existing)) { if (JsonConvert.SerializeObject(existing.Event) != JsonConvert.SerializeObject(item)) throw new InvalidDataException("Replayed currency event changed its contents."); return; }
        var record = new CoinIncomeRecord { Account = account, Player = player, Received = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), Event = item };
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var line = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record) + "\n");
        // Flush(true) pushes the line to disk before it is recorded as seen. If the write fails,
        // the key stays absent and the event can be appended later.
        using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { stream.Write(line, 0, line.Length); stream.Flush(true); }
        seen.Add(key, record);
    }
}

internal sealed class CoinIncomeOutbox
{
    private readonly string path;
    internal List<CoinIncomeEvent> Pending { get; private set; }
    internal CoinIncomeOutbox(string path)
    {
        this.path = path;
        // A file containing only "null" deserializes to null and is rejected below. An invalid
        // stored event also blocks opening the outbox.
        Pending = File.Exists(path) ? JsonConvert.DeserializeObject<List<CoinIncomeEvent>>(File.ReadAllText(path)) : new();
        if (Pending == null) throw new InvalidDataException("Invalid private currency outbox.");
        foreach (var item in Pending) CoinIncomeRules.Validate(item);
    }
    internal void Add(CoinIncomeEvent item)
    {
        CoinIncomeRules.Validate(item);
        Pending.Add(item);
        Save();
    }
    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Rewrites the whole list on every change, so the file always holds exactly the
        // unacknowledged events.
        WholeFile.Replace(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Pending)));
    }
    internal void Acknowledge(IEnumerable<string> ids)
    {
        var accepted = new HashSet<string>(ids);
        // Ids not present are ignored, so a duplicate or late acknowledgement removes nothing.
        Pending.RemoveAll(item => accepted.Contains(item.Id));
        Save();
    }
}
