/*
 * Runs a chest item withdrawal as a journaled request, so that each request's outcome is decided
 * once and can be replayed. A player builds a Withdrawal with Create and passes it to Send. The
 * server's Accept appends it to a per-world JSON-lines journal and routes it to whichever session
 * owns the container's ZDO. That owner's Remove performs or refuses the removal and stores the
 * encoded response as a receipt on the ZDO, keyed by Id. Complete journals the first result, tells
 * the owner to blank the receipt, and sends the result to the requesting account and character,
 * where Delivered is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ChestWithdrawal
{
    /// <summary>
    /// Serialized as JSON both in RPC payloads and as one journal line; Request and Expected hold
    /// base64 ZPackage bytes.
    /// </summary>
    internal sealed class Withdrawal
    {
        public string Id = null!;
        public string Account = null!;
        public string Request = null!;
        public string Expected = null!;
        /// <summary>
        /// Null means the withdrawal is still pending; Accept and Complete branch on this.
        /// </summary>
        public string? Result;
        /// <summary>
        /// These two values are passed with the ZDOID to WorldObjectIdentity.Find on every
        /// container lookup.
        /// </summary>
        public string? ContainerIdentity;
        public int ContainerPrefab;
        public long Character;
        [JsonIgnore]
        public ZDOID ContainerId => new(ContainerUser, ContainerObject);
        public long ContainerUser;
        public uint ContainerObject;
        /// <summary>
        /// When set, Remove lowers the requested count using BuildMaterialPull.RetainedAmount over
        /// chest items counted at Quality.
        /// </summary>
        public bool Payment;
        public int Quality = -1;
        public bool Cancelled;
    }

    /// <summary>
    /// Request and Result are registered on the server; Owner, Delivery and Archive are registered
    /// on clients for their server peer.
    /// </summary>
    private const string RequestRpc = "valheim.epiclootprogressionfix.chest-withdrawal";
    private const string OwnerRpc = "valheim.epiclootprogressionfix.chest-withdrawal.owner";
    private const string ResultRpc = "valheim.epiclootprogressionfix.chest-withdrawal.result";
    private const string DeliveryRpc = "valheim.epiclootprogressionfix.chest-withdrawal.delivery";
    private const string ArchiveRpc = "valheim.epiclootprogressionfix.chest-withdrawal.archived";
    /// <summary>
    /// ZDO key whose value is a JSON map from withdrawal Id to the base64 response, or to an empty
    /// string once the receipt has been forgotten.
    /// </summary>
    private const string ReceiptKey = "valheim.epiclootprogressionfix.chest-withdrawal-receipts";
    /// <summary>
    /// Remove and ForgetReceipt set this to the ZDO's DataRevision after each receipt write.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, uint> InventoryRevision =
        AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
    /// <summary>
    /// Called with the withdrawal's character id, not a session id.
    /// </summary>
    private static readonly System.Func<Container, long, bool> CheckAccess =
        AccessTools.MethodDelegate<System.Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"));
    /// <summary>
    /// Filled by Initialize through reflection; they stay null when the plugin is not found.
    /// </summary>
    private static System.Reflection.ConstructorInfo? requestConstructor;
    private static System.Reflection.ConstructorInfo? responseConstructor;
    private static System.Reflection.MethodInfo? remove;
    private static System.Reflection.MethodInfo? writeResponse;
    private static System.Reflection.FieldInfo? responseItem;
    private static System.Reflection.PropertyInfo? responseSuccess;
    private static System.Reflection.PropertyInfo? responseAmount;
    /// <summary>
    /// Journal holds the last journal line per Id. Dispatched records which owner sessions each Id
    /// was sent to; it is not persisted and is cleared when the journal is reopened.
    /// </summary>
    private static readonly Dictionary<string, Withdrawal> Journal = new();
    private static readonly Dictionary<string, HashSet<long>> Dispatched = new();
    /// <summary>
    /// Cached path of the loaded journal; OpenJournal reloads only when the world's path differs.
    /// </summary>
    private static string? journalPath;
    private static ManualLogSource logger = null!;
    /// <summary>
    /// Raised with the withdrawal Id and a response object built from the result bytes.
    /// </summary>
    internal static event Action<string, object>? Delivered;

    internal static void Initialize(ManualLogSource log)
    {
        logger = log;
        // Without the plugin this returns early, so every reflection handle remains null.
        if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out var plugin))
            return;
        var assembly = plugin!.Instance.GetType().Assembly;
        requestConstructor = AccessTools.Constructor(
            assembly.GetType("MultiUserChest.RequestChestRemove", true),
            new[] { typeof(ZPackage) });
        var response = assembly.GetType("MultiUserChest.RequestChestRemoveResponse", true);
        responseConstructor = AccessTools.Constructor(response, new[] { typeof(ZPackage) });
        remove = AccessTools.Method(
            assembly.GetType("MultiUserChest.ContainerRPCHandler", true),
            "RequestItemRemove");
        writeResponse = AccessTools.Method(response, "WriteToPackage");
        responseItem = AccessTools.Field(response, "responseItem");
        responseSuccess = AccessTools.Property(response, "Success");
        responseAmount = AccessTools.Property(response, "Amount");
    }

    /// <summary>
    /// An unsuccessful response gives null. Otherwise the stored item is cloned with its stack set
    /// to Amount; for example, an item stack of 20 with Amount 5 yields a clone of 5.
    /// </summary>
    internal static ItemDrop.ItemData? ReceivedItem(object response)
    {
        if (!(bool)responseSuccess!.GetValue(response)!)
            return null;
        var original = (ItemDrop.ItemData?)responseItem!.GetValue(response);
        var amount = (int)responseAmount!.GetValue(response)!;
        if (original == null || amount <= 0)
            throw new InvalidDataException("An accepted chest withdrawal contains no item.");
        var item = original.Clone();
        item.m_stack = amount;
        return item;
    }

    /// <summary>
    /// Serializes a clone of the expected item at 0,0 in a 1x1 inventory, so Remove can load it
    /// back and compare it with SameItem; Payment, Quality and Cancelled keep their defaults here.
    /// </summary>
    internal static Withdrawal Create(ZDOID container, ItemDrop.ItemData expected, ZPackage request)
    {
        var source = new Inventory("Chest withdrawal", null, 1, 1);
        var item = expected.Clone();
        item.m_gridPos = Vector2i.zero;
        source.GetAllItems().Add(item);
        var expectedPackage = new ZPackage();
        source.Save(expectedPackage);
        // The identity stays null when the container has no local instance.
        var instance = ZNetScene.instance.FindInstance(container);
        var identity = instance
            ? WorldObjectIdentity.Get(instance.GetComponent<ZNetView>())
            : null;
        return new Withdrawal
        {
            Id = Guid.NewGuid().ToString("N"),
            Character = Player.m_localPlayer.GetPlayerID(),
            ContainerUser = container.UserID,
            ContainerObject = container.ID,
            ContainerIdentity = identity,
            ContainerPrefab = ZDOMan.instance.GetZDO(container).GetPrefab(),
            Request = Convert.ToBase64String(request.GetArray()),
            Expected = Convert.ToBase64String(expectedPackage.GetArray())
        };
    }

    internal static void Send(Withdrawal withdrawal)
    {
        // Only a host with a local player runs this branch. A client sends the JSON only while its
        // server connection is up, and otherwise does nothing.
        if (ZNet.instance != null && ZNet.instance.IsServer() && Player.m_localPlayer != null)
        {
            var data = WorldObjectIdentity.Find(withdrawal.ContainerId, withdrawal.ContainerIdentity, withdrawal.ContainerPrefab);
            // When another session owns the container, the host's own request goes through the
            // journal; an empty account and a null rpc mark it as local.
            if (CharacterCheckpoints.Available && data != null && data.HasOwner() && data.GetOwner() != ZDOMan.GetSessionID())
            {
                Accept(withdrawal, "", null);
                return;
            }
            var response = Remove(withdrawal);
            // An empty string comes back once a receipt has been forgotten, and then no Delivered
            // event is raised.
            if (response is { Length: > 0 } delivered)
                Delivered?.Invoke(withdrawal.Id, responseConstructor!.Invoke([new ZPackage(Convert.FromBase64String(delivered))]));
        }
        else if (ZNet.instance?.GetServerPeer()?.m_rpc.IsConnected() == true)
        {
            ZNet.instance.GetServerPeer()!.m_rpc.Invoke(
                RequestRpc, JsonConvert.SerializeObject(withdrawal));
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        // The server registers handlers for every new peer; a client registers only on its
        // connection to the server.
        if (__instance.IsServer())
        {
            peer.m_rpc.Register<string>(RequestRpc, (rpc, payload) =>
                Guard(() => ReceiveRequest(rpc, payload)));
            peer.m_rpc.Register<string>(ResultRpc, (rpc, payload) =>
                Guard(() => ReceiveResult(peer, rpc, payload)));
        }
        else if (peer.m_server)
        {
            peer.m_rpc.Register<string>(OwnerRpc, (rpc, payload) => Guard(() =>
            {
                // Each client handler ignores calls that arrive on anything other than the current
                // server connection.
                if (ZNet.instance.GetServerPeer()?.m_rpc != rpc)
                    return;
                var operation = Read(payload);
                // Null means this client does not own the container, so nothing is sent back and
                // the withdrawal stays pending.
                if (Remove(operation) is { } result)
                {
                    operation.Result = result;
                    rpc.Invoke(ResultRpc, JsonConvert.SerializeObject(operation));
                }
            }));
            peer.m_rpc.Register<string>(DeliveryRpc, (rpc, payload) => Guard(() =>
            {
                if (ZNet.instance.GetServerPeer()?.m_rpc != rpc || Player.m_localPlayer == null)
                    return;
                var operation = Read(payload);
                // Only the character that made the request raises Delivered.
                if (operation.Character == Player.m_localPlayer.GetPlayerID() && operation.Result != null)
                    Delivered?.Invoke(
                        operation.Id,
                        responseConstructor!.Invoke([new ZPackage(Convert.FromBase64String(operation.Result))]));
            }));
            peer.m_rpc.Register<string>(ArchiveRpc, (rpc, payload) => Guard(() =>
            {
                if (ZNet.instance.GetServerPeer()?.m_rpc == rpc)
                    ForgetReceipt(Read(payload));
            }));
        }
    }

    private static Withdrawal Read(string payload)
    {
        // The payload is limited to 131072 characters, and the JSON depth is limited to 4. Any
        // failed check throws, which Guard logs for RPCs and which propagates out of OpenJournal.
        if (payload == null || payload.Length > 131072)
            throw new InvalidDataException("Invalid chest withdrawal size.");
        var operation = JsonConvert.DeserializeObject<Withdrawal>(payload, new JsonSerializerSettings { MaxDepth = 4 });
        if (operation == null || !Guid.TryParseExact(operation.Id, "N", out _) || operation.Character == 0
            || operation.ContainerId == ZDOID.None || operation.Request == null || operation.Expected == null)
            throw new InvalidDataException("Invalid chest withdrawal.");
        return operation;
    }

    private static void OpenJournal()
    {
        // Each world UID gets its own file.
        var directory = Path.Combine(CharacterCheckpoints.PrivateSaveDirectory(), "chest-withdrawals");
        var path = Path.Combine(directory, ZNet.instance.GetWorldUID() + ".jsonl");
        if (journalPath == path)
            return;
        Journal.Clear();
        Dispatched.Clear();
        if (File.Exists(path))
        {
            // Truncates any partial last line before reading, so every remaining line is a
            // complete record. A later line for the same Id overwrites an earlier one.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                FinishAppend(file);
            foreach (var line in File.ReadLines(path))
            {
                var operation = Read(line);
                Journal[operation.Id] = operation;
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        journalPath = path;
    }

    private static void Remember(Withdrawal operation)
    {
        // The record is flushed to disk before Journal is updated, so an exception during the
        // write leaves the in-memory state unchanged.
        using (var file = new FileStream(journalPath!, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
        {
            FinishAppend(file);
            using var writer = new StreamWriter(file);
            writer.WriteLine(JsonConvert.SerializeObject(operation));
            writer.Flush();
            file.Flush(true);
        }
        Journal[operation.Id] = operation;
    }

    /// <summary>
    /// Scans back to the last newline and cuts anything after it, then positions at the end. For
    /// example, "A\nB" of length 3 stops at length 2 and becomes "A\n". A file with no newline is
    /// emptied, and an empty file is left alone.
    /// </summary>
    private static void FinishAppend(FileStream file)
    {
        var end = file.Length;
        for (; end > 0; end--)
        {
            file.Position = end - 1;
            if (file.ReadByte() == '\n')
                break;
        }
        if (end != file.Length)
        {
            file.SetLength(end);
            file.Flush(true);
        }
        file.Position = file.Length;
    }

    private static void ReceiveRequest(ZRpc rpc, string payload)
    {
        // The account comes from the connection, not the payload, and a payload naming a different
        // character is dropped.
        if (!CharacterCheckpoints.PrivatePeerIdentity(rpc, out var account, out _, out var character))
            return;
        var operation = Read(payload);
        if (operation.Character != character)
            return;
        Accept(operation, account, rpc);
    }

    // The hosting player's own withdrawals come with no account and no connection.
    private static void Accept(Withdrawal operation, string account, ZRpc? rpc)
    {
        // The journal must be loaded for the current world before any lookup.
        OpenJournal();
        var exists = Journal.TryGetValue(operation.Id, out var existing);
        if (exists)
        {
            // A repeated Id must match the stored record field for field; otherwise it is ignored.
            // A matching repeat resends the result or redispatches the request.
            if (existing!.Account != account || existing.Character != operation.Character
                || existing.ContainerId != operation.ContainerId || existing.Request != operation.Request
                || existing.Expected != operation.Expected || existing.Payment != operation.Payment
                || existing.Quality != operation.Quality || existing.ContainerIdentity != operation.ContainerIdentity
                || existing.ContainerPrefab != operation.ContainerPrefab)
                return;
        }
        else
        {
            // The account is taken from the caller, and the record is journaled before any chest
            // is touched.
            operation.Account = account;
            operation.Result = null;
            existing = operation;
            Remember(existing);
        }
        // Cancelling only counts while no result exists. A brand-new cancelled request completes
        // at once with a failure response. A known one is re-journaled and still dispatched, so
        // the owner records a failed receipt, unless a receipt already exists, in which case that
        // receipt wins.
        if (operation.Cancelled && existing.Result == null)
        {
            existing.Cancelled = true;
            if (!exists)
            {
                Complete(existing, Failed(existing), null);
                return;
            }
            Remember(existing);
        }
        if (existing.Result != null)
        {
            // A decided withdrawal is replayed: the host completes it again, and a remote caller
            // gets the stored result resent.
            if (rpc == null)
                Complete(existing, existing.Result, null);
            else
                rpc.Invoke(DeliveryRpc, JsonConvert.SerializeObject(existing));
            return;
        }
        var data = WorldObjectIdentity.Find(existing.ContainerId, existing.ContainerIdentity, existing.ContainerPrefab);
        // With no ZDO or no owner, the withdrawal stays pending until the same request arrives
        // again.
        if (data == null || !data.HasOwner())
            return;
        var owner = data.GetOwner();
        // Every owner ever sent to is kept, so a result from an earlier owner is still accepted
        // after ownership moves.
        if (!Dispatched.TryGetValue(existing.Id, out var owners))
            Dispatched.Add(existing.Id, owners = new HashSet<long>());
        owners.Add(owner);
        if (owner == ZDOMan.GetSessionID())
        {
            if (Remove(existing) is { } result)
                Complete(existing, result, null);
        }
        else
        {
            var ownerPeer = ZNet.instance.GetPeers()
                .Find(item => item.m_uid == owner && item.IsReady());
            // If the owner is not a ready peer, nothing is sent and the request stays pending.
            ownerPeer?.m_rpc.Invoke(OwnerRpc, JsonConvert.SerializeObject(existing));
        }
    }

    private static void ReceiveResult(ZNetPeer peer, ZRpc rpc, string payload)
    {
        // Results are accepted only from a ready, connected peer that this Id was dispatched to,
        // and only for the same container.
        if (peer.m_rpc != rpc || !peer.IsReady() || !rpc.IsConnected())
            return;
        var operation = Read(payload);
        OpenJournal();
        if (!Journal.TryGetValue(operation.Id, out var accepted) || accepted.ContainerId != operation.ContainerId
            || !Dispatched.TryGetValue(operation.Id, out var owners) || !owners.Contains(peer.m_uid)
            || operation.Result == null)
            return;
        Complete(accepted, operation.Result, peer);
    }

    private static void Complete(Withdrawal operation, string result, ZNetPeer? owner)
    {
        // Only the first result is journaled, as a fresh record; later calls reuse the stored
        // Result and ignore the new one.
        if (operation.Result == null)
        {
            var completed = new Withdrawal
            {
                Id = operation.Id,
                Account = operation.Account,
                Character = operation.Character,
                ContainerUser = operation.ContainerUser,
                ContainerObject = operation.ContainerObject,
                Request = operation.Request,
                Expected = operation.Expected,
                Result = result,
                Payment = operation.Payment,
                Quality = operation.Quality,
                Cancelled = operation.Cancelled,
                ContainerIdentity = operation.ContainerIdentity,
                ContainerPrefab = operation.ContainerPrefab
            };
            Remember(completed);
            operation = completed;
        }
        // A null owner means the owning session is this one, where ForgetReceipt acts directly;
        // otherwise the owner is asked to blank its receipt.
        if (owner == null)
            ForgetReceipt(operation);
        else
            owner.m_rpc.Invoke(ArchiveRpc, JsonConvert.SerializeObject(operation));
        // Every ready peer signed in with the same account and character receives the result.
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady()
                && CharacterCheckpoints.PrivatePeerIdentity(peer.m_rpc, out var account, out _, out var character)
                && account == operation.Account && character == operation.Character)
                peer.m_rpc.Invoke(DeliveryRpc, JsonConvert.SerializeObject(operation));
        // An empty account marks the host's own withdrawal, which is delivered locally.
        if (operation.Account == "" && Player.m_localPlayer != null
            && Player.m_localPlayer.GetPlayerID() == operation.Character)
            Delivered?.Invoke(
                operation.Id,
                responseConstructor!.Invoke([new ZPackage(Convert.FromBase64String(operation.Result!))]));
    }

    private static string? Remove(Withdrawal operation)
    {
        // Only the ZDO owner acts. An existing receipt is returned unchanged, including an empty
        // one, so a replayed Id never removes items twice.
        var data = WorldObjectIdentity.Find(operation.ContainerId, operation.ContainerIdentity, operation.ContainerPrefab);
        if (data == null || !data.IsOwner())
            return null;
        var receipts = Receipts(data);
        if (receipts.TryGetValue(operation.Id, out var existing))
            return existing;
        var instance = ZNetScene.instance?.FindInstance(data.m_uid);
        var container = instance
            ? instance.GetComponentInChildren<Container>()
            : null;
        var view = container
            ? GameFields.ContainerView(container)
            : null;
        // A real removal needs a loaded container whose view is valid and owned, while a
        // cancellation only needs the ZDO.
        if (!operation.Cancelled && (!view || !view.IsValid() || !view.IsOwner()))
            return null;
        if (operation.Cancelled)
        {
            var cancelled = Failed(operation);
            receipts.Add(operation.Id, cancelled);
            data.Set(ReceiptKey, JsonConvert.SerializeObject(receipts));
            if (container)
                InventoryRevision(container) = data.DataRevision;
            return cancelled;
        }
        // The request layout is an int, a source position, a second position (skipped), a count
        // and a flag; a true flag is rejected. The position is then reset so the reflected request
        // constructor can read from the start.
        var current = new ZPackage(Convert.FromBase64String(operation.Request));
        var entity = current.ReadInt();
        var from = current.ReadVector2i();
        current.ReadVector2i();
        var count = current.ReadInt();
        if (current.ReadBool())
            throw new InvalidDataException("A chest withdrawal cannot send a replacement item.");
        current.SetPos(0);
        var chestInventory = new Inventory("Chest withdrawal", null, 1, 1);
        chestInventory.Load(new ZPackage(Convert.FromBase64String(operation.Expected)));
        var expected = chestInventory.GetItemAt(0, 0);
        var chestItem = container!.GetInventory().GetItemAt(from.x, from.y);
        // For example, if RetainedAmount returns 4 for the chest's matching total, a request for
        // 10 is rebuilt as a request for 4 with a zero second position and a false flag.
        if (operation.Payment && chestItem != null)
        {
            count = Math.Min(count, BuildMaterialPull.RetainedAmount(
                container!.GetInventory().CountItems(
                    chestItem.m_shared.m_name,
                    operation.Quality,
                    true)));
            current = new ZPackage();
            current.Write(entity);
            current.Write(from);
            current.Write(Vector2i.zero);
            current.Write(count);
            current.Write(false);
            current.SetPos(0);
        }
        ZPackage responseBody;
        // A count above the stack recorded by Create is refused. A refusal writes the same failure
        // layout as Failed.
        if (expected == null || chestItem == null || count <= 0 || count > expected.m_stack
            || !CheckAccess(container!, operation.Character)
            || container!.GetComponent<TombStone>()
            || operation.Cancelled
            || !SameItem(expected, chestItem))
        {
            responseBody = new ZPackage();
            responseBody.Write(entity);
            responseBody.Write(false);
            responseBody.Write(0);
            responseBody.Write(false);
            responseBody.Write(false);
        }
        else
        {
            var inventory = container.GetInventory();
            // A successful removal goes through the plugin's RequestItemRemove, and its response
            // is serialized with WriteToPackage.
            var request = requestConstructor!.Invoke([current]);
            var response = remove!.Invoke(null, [inventory, request])!;
            responseBody = (ZPackage)writeResponse!.Invoke(response, null)!;
        }
        var encoded = Convert.ToBase64String(responseBody.GetArray());
        // The receipt is stored on the ZDO before returning, so a repeat returns these exact
        // bytes.
        receipts.Add(operation.Id, encoded);
        data.Set(ReceiptKey, JsonConvert.SerializeObject(receipts));
        InventoryRevision(container) = data.DataRevision;
        return encoded;
    }

    /// <summary>
    /// An unset key parses as an empty map.
    /// </summary>
    private static Dictionary<string, string> Receipts(ZDO data) =>
        JsonConvert.DeserializeObject<Dictionary<string, string>>(data.GetString(ReceiptKey, "{}"))!;

    /// <summary>
    /// Builds a failure response that echoes the request's leading int, followed by false, 0, false
    /// and false.
    /// </summary>
    private static string Failed(Withdrawal operation)
    {
        var current = new ZPackage(Convert.FromBase64String(operation.Request));
        var response = new ZPackage();
        response.Write(current.ReadInt());
        response.Write(false);
        response.Write(0);
        response.Write(false);
        response.Write(false);
        return Convert.ToBase64String(response.GetArray());
    }

    /// <summary>
    /// Durability is compared exactly, custom data must match key for key, and stack size is not
    /// compared.
    /// </summary>
    internal static bool SameItem(ItemDrop.ItemData expected, ItemDrop.ItemData received) =>
        expected.m_dropPrefab == received.m_dropPrefab
        && expected.m_quality == received.m_quality
        && expected.m_variant == received.m_variant
        && expected.m_worldLevel == received.m_worldLevel
        && expected.m_durability == received.m_durability
        && expected.m_crafterID == received.m_crafterID
        && expected.m_crafterName == received.m_crafterName
        && expected.m_customData.Count == received.m_customData.Count
        && expected.m_customData.All(entry => received.m_customData.TryGetValue(entry.Key, out var value)
            && value == entry.Value);

    private static void ForgetReceipt(Withdrawal operation)
    {
        var data = WorldObjectIdentity.Find(operation.ContainerId, operation.ContainerIdentity, operation.ContainerPrefab);
        if (data == null || !data.IsOwner())
            return;
        var receipts = Receipts(data);
        if (!receipts.ContainsKey(operation.Id))
            return;
        // The receipt is blanked instead of deleted, so the Id stays known and Remove returns an
        // empty string instead of withdrawing again.
        receipts[operation.Id] = "";
        data.Set(ReceiptKey, JsonConvert.SerializeObject(receipts));
        var instance = ZNetScene.instance?.FindInstance(data.m_uid);
        var container = instance
            ? instance.GetComponentInChildren<Container>()
            : null;
        if (container)
            InventoryRevision(container) = data.DataRevision;
    }

    private static void Guard(Action action)
    {
        // Exceptions are logged and swallowed, and any journal entry already written stays
        // pending.
        try { action(); }
        catch (Exception exception) { logger.LogError("Chest withdrawal remains pending: " + exception.GetBaseException()); }
    }
}
