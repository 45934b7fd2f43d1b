/*
 * Replaces the Epic Loot enchanting table upgrade with a paid upgrade that the server decides. The
 * client reserves materials through ConfirmedMaterials and saves the pending Upgrade in the
 * player's custom data. Once the reservation reports its outcome, the client sends the Upgrade to
 * the server. The server checks the account, character and funding, writes one JSON file per
 * operation id and forwards the Upgrade to the peer that owns the table ZDO. That owner applies
 * the level and records a receipt. Outcomes return through ResultRpc and DeliveryRpc, and the
 * per-frame Tick commits or refunds the reservation, resending every two seconds until an outcome
 * arrives.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;
namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class TableUpgradePayment
    {
        /// <summary>
        /// Player custom-data key holding the serialized pending Upgrade, which lets Tick rebuild
        /// the request after the player is reloaded.
        /// </summary>
        const string StateKey = "valheim.epiclootprogressionfix.table-payment";
        const string RequestRpc = "valheim.epiclootprogressionfix.table-payment.request";
        const string OwnerRpc = "valheim.epiclootprogressionfix.table-payment.owner";
        const string ResultRpc = "valheim.epiclootprogressionfix.table-payment.result";
        const string DeliveryRpc = "valheim.epiclootprogressionfix.table-payment.delivery";
        /// <summary>
        /// Table ZDO key holding a JSON map from operation id to outcome, so a repeated id returns
        /// the recorded result instead of applying the level again.
        /// </summary>
        const string ReceiptKey = "valheim.epiclootprogressionfix.table-payment.receipts";
        /// <summary>
        /// Upper bound on payload length, checked by Read before any JSON parsing.
        /// </summary>
        const int MaxPayload = 262144;
        static ManualLogSource logger;
        internal static void Initialize(ManualLogSource log) { logger = log; }
        /// <summary>
        /// Runs instead of the original method on every path because it always returns false.
        /// Requests are accepted only one level above the current one and within the maximum, e.g.
        /// a table at level 2 accepts only toLevel 3.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(EnchantingTable), nameof(EnchantingTable.RequestTableUpgrade))]
        static bool Request(
            EnchantingTable __instance,
            EnchantingFeature feature,
            int toLevel,
            Action<bool> responseCallback)
        {
            Player player = Player.m_localPlayer;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (player == null || view == null || !view.IsValid()
                || !Upgradeable(feature) || !__instance.InUseDistance(player)
                || !__instance.IsFeatureAvailable(feature)
                || toLevel != __instance.GetFeatureLevel(feature) + 1
                || toLevel > EnchantingTableUpgrades.GetFeatureMaxLevel(feature))
            {
                responseCallback?.Invoke(false);
                return false;
            }
            // The level the table must still have when the upgrade is applied; both Valid and
            // Apply compare the live level against it.
            int expected = toLevel - 1;
            // A no-cost request quotes an empty cost list, and the server accepts NoCost only from
            // an admin.
            bool free = player.NoCostCheat();
            string identity = WorldObjectIdentity.Get(view);
            if (identity == null)
            {
                responseCallback?.Invoke(false);
                return false;
            }
            // Captured once: if the UI showed this table when the request began, Valid also
            // requires that it still shows it.
            bool visible = EnchantingTableUI.instance != null
                && EnchantingTableUI.instance.Root.activeSelf
                && EnchantingTableUI.instance.SourceTable == __instance;
            // uiValidation is set only during UpgradeButton's synchronous call, so it must be
            // captured here, before the finally block clears it.
            Func<bool> extraValidation = uiValidation;
            // Re-evaluated later by ConfirmedMaterials and by Tick; if it turns false before an
            // outcome exists, Tick cancels the operation.
            bool Valid() => __instance && player == Player.m_localPlayer
                && !player.IsDead() && __instance.InUseDistance(player)
                && Upgradeable(feature) && __instance.GetFeatureLevel(feature) == expected
                && (!visible || (EnchantingTableUI.instance.Root.activeSelf
                    && EnchantingTableUI.instance.SourceTable == __instance))
                && (extraValidation == null || extraValidation());
            // Builds the Upgrade from the reservation. The Upgrade is written to custom data
            // before anything is sent so that a relog can recover it.
            void Reserved(ConfirmedMaterials.Reservation payment)
            {
                ZDOID id = view.GetZDO().m_uid;
                Upgrade operation = new Upgrade
                {
                    Id = payment.Id,
                    World = ZNet.instance.GetWorldUID(),
                    Character = player.GetPlayerID(),
                    TableUser = id.UserID,
                    TableObject = id.ID,
                    Feature = (int)feature,
                    Expected = expected,
                    NoCost = free,
                    TableIdentity = identity,
                    TablePrefab = view.GetZDO().GetPrefab(),
                    Materials = payment.Items
                        .Select(ConfirmedMaterials.SaveItem).ToList()
                };
                // A single static slot; a newer request replaces this one, and the closure below
                // then sees the mismatch and does not send.
                pending = new Pending { Upgrade = operation,
                    Callback = responseCallback, Valid = Valid };
                player.m_customData[StateKey] = JsonConvert.SerializeObject(operation);
                Pending request = pending;
                // Sending is deferred until the reservation reports its outcome. Saved then tells
                // Tick it may resend directly.
                payment.WaitForOutcome(() =>
                {
                    if (pending != request || leaving) return;
                    request.Saved = true;
                    Send(operation);
                });
            }
            void Rejected()
            {
                responseCallback?.Invoke(false);
            }
            if (!ConfirmedMaterials.Begin(
                free ? new List<ConfirmedMaterials.Cost>()
                     : Quote(feature, toLevel), Valid, Reserved, Rejected))
                responseCallback?.Invoke(false);
            return false;
        }
        /// <summary>
        /// Reference to the UI's private selected-feature index.
        /// </summary>
        static readonly AccessTools.FieldRef<UpgradeTableUI, int> Selection =
            AccessTools.FieldRefAccess<UpgradeTableUI, int>("_selectedFeature");
        [HarmonyPrefix, HarmonyPatch(typeof(UpgradeTableUI), nameof(UpgradeTableUI.DoMainAction))]
        static bool UpgradeButton(UpgradeTableUI __instance)
        {
            __instance.Cancel();
            int selected = Selection(__instance);
            EnchantingTable table = EnchantingTableUI.instance.SourceTable;
            if (selected < 0 || !table || table.IsFeatureMaxLevel(
                (EnchantingFeature)selected)) return false;
            // Keeps the UI locked until the upgrade callback unlocks it.
            __instance.Lock();
            // Extra check folded into Request's Valid: the panel must stay active with the same
            // feature selected.
            uiValidation = () => __instance
                && __instance.gameObject.activeInHierarchy
                && Selection(__instance) == selected;
            try
            {
                table.RequestTableUpgrade((EnchantingFeature)selected,
                    table.GetFeatureLevel((EnchantingFeature)selected) + 1, success =>
                {
                    if (__instance)
                    {
                        __instance.Unlock();
                        if (table && EnchantingTableUI.instance.SourceTable == table)
                            __instance.Refresh();
                    }
                });
            }
            finally { uiValidation = null; }
            return false;
        }
        // The custom owner-validated request below is the only upgrade path.
        [HarmonyPrefix, HarmonyPatch(typeof(EnchantingTable), "RPC_TableUpgradeRequest")]
        static bool RejectUnpaidRequest() => false;
        /// <summary>
        /// Turns Epic Loot's cost rows into prefab names and stack amounts. The client uses it to
        /// reserve materials, and Funded uses it again on the server and owner.
        /// </summary>
        static List<ConfirmedMaterials.Cost > Quote(
            EnchantingFeature feature, int level) => EnchantingTableUpgrades
            .GetUpgradeCost(feature, level).Select(row => new ConfirmedMaterials.Cost
            {
                Prefab = row.Item.m_dropPrefab.name,
                Amount = row.Item.m_stack
            }).ToList();
        /// <summary>
        /// Delegate to ZNet's private IsAdmin(string), used to gate NoCost requests.
        /// </summary>
        static readonly Func<ZNet, string, bool> IsAdmin = AccessTools.MethodDelegate<Func<ZNet, string, bool>>(
            AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) }));
        delegate bool UpgradeSetting(EnchantingFeature feature, out bool enabled);
        /// <summary>
        /// Delegate to the private UpgradesActive; Upgradeable requires both its return value and
        /// its out flag to be true.
        /// </summary>
        static readonly UpgradeSetting UpgradesActive = AccessTools.MethodDelegate<UpgradeSetting>(
            AccessTools.Method(typeof(EnchantingUIController), "UpgradesActive"));
        /// <summary>
        /// Maps each operation id to the peer ids it was forwarded to as table owner; ReceiveResult
        /// accepts results only from those peers.
        /// </summary>
        static readonly Dictionary<string, HashSet<long>> Dispatched =
            new Dictionary<string, HashSet<long>>();
        static bool Upgradeable(EnchantingFeature feature)
        {
            return Enum.IsDefined(typeof(EnchantingFeature), feature)
                && UpgradesActive(feature, out bool active) && active;
        }
        /// <summary>
        /// The operation as sent between client, server and owner, and as stored in files and
        /// custom data. Outcome -1 means undecided, 0 means failed and refunded, 1 means applied.
        /// </summary>
        sealed class Upgrade
        {
            public string Id, Account, TableIdentity;
            public int TablePrefab;
            public long World, Character, TableUser;
            public uint TableObject;
            public int Feature, Expected;
            public bool Cancelled, NoCost;
            public List<string> Materials;
            /// <summary>
            /// Not serialized; it is rebuilt from TableUser and TableObject.
            /// </summary>
            [JsonIgnore] public ZDOID TableId =>
                new ZDOID(TableUser, TableObject);
            public int Outcome = -1;
        }
        /// <summary>
        /// Client-side state. Saved becomes true once the reservation's outcome callback has run,
        /// or when the state is restored from custom data.
        /// </summary>
        sealed class Pending
        {
            internal Upgrade Upgrade;
            internal Action<bool> Callback;
            internal Func<bool> Valid;
            internal bool Saved;
        }
        static Pending pending;
        static Player loadedPlayer;
        static bool leaving;
        /// <summary>
        /// Resend throttle: Send pushes it two seconds ahead, and Tick resends only after that
        /// time.
        /// </summary>
        static float nextRequest;
        static Func<bool> uiValidation;
        /// <summary>
        /// On a server that also has a local player, the operation is applied directly when this
        /// machine owns the table; otherwise it is stored and forwarded to the owner. Other clients
        /// send it to the server through RequestRpc.
        /// </summary>
        static void Send(Upgrade operation)
        {
            nextRequest = Time.realtimeSinceStartup + 2f;
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null)
            {
                int outcome = Apply(operation, out bool changed);
                // Apply returns -1 when this machine does not own the table or cannot decide yet.
                if (outcome >= 0)
                {
                    operation.Outcome = outcome;
                    if (changed) Notify(operation);
                }
                else
                {
                    ZDO table = WorldObjectIdentity.Find(operation.TableId,
                        operation.TableIdentity, operation.TablePrefab);
                    if (table == null || !table.HasOwner() || !CharacterCheckpoints.Available) return;
                    long owner = table.GetOwner();
                    // Written only when no record exists, so a stored outcome or cancellation is
                    // not overwritten.
                    if (!File.Exists(PathFor(operation))) Store(operation);
                    if (!Dispatched.TryGetValue(operation.Id, out HashSet<long> owners))
                        Dispatched.Add(operation.Id, owners = new HashSet<long>());
                    owners.Add(owner);
                    ZNet.instance.GetPeers().Find(peer => peer.IsReady()
                        && peer.m_uid == owner)?.m_rpc.Invoke(OwnerRpc,
                            JsonConvert.SerializeObject(operation));
                }
            }
            else
                ZNet.instance.GetServerPeer()?.m_rpc.Invoke(RequestRpc,
                    JsonConvert.SerializeObject(operation));
        }
        /// <summary>
        /// Registered per connection. The server handles requests and results from clients, and
        /// clients handle owner and delivery calls that come from the server.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        static void Register(ZNet __instance, ZNetPeer peer)
        {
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
                    // Calls that did not arrive over the server connection are ignored.
                    if (ZNet.instance.GetServerPeer()?.m_rpc != rpc) return;
                    Upgrade operation = Read(payload);
                    int outcome = Apply(operation, out bool changed);
                    // A negative result means this peer cannot decide, so nothing is sent back and
                    // the server's later retries can reach the current owner.
                    if (outcome < 0) return;
                    operation.Outcome = outcome;
                    rpc.Invoke(ResultRpc, JsonConvert.SerializeObject(operation));
                    if (changed) Notify(operation);
                }));
                peer.m_rpc.Register<string>(DeliveryRpc, (rpc, payload) => Guard(() =>
                {
                    // Delivery only records the outcome and persists it; Tick performs the commit
                    // or refund.
                    if (ZNet.instance.GetServerPeer()?.m_rpc != rpc
                        || pending == null || leaving) return;
                    Upgrade result = Read(payload);
                    // Id and character must both match, so deliveries for another operation or
                    // character are dropped.
                    if (result.Id == pending.Upgrade.Id
                        && result.Character == Player.m_localPlayer.GetPlayerID())
                    {
                        pending.Upgrade.Outcome = result.Outcome;
                        Player.m_localPlayer.m_customData[StateKey] =
                            JsonConvert.SerializeObject(pending.Upgrade);
                    }
                }));
            }
        }
        /// <summary>
        /// Throws on any violation, and Guard logs it. Checks: size limit, JSON depth 4, an id in
        /// 32-hex "N" GUID form, a nonzero character, the current world, a defined feature, and
        /// Expected between -1 and max-1. Expected -1 is the unlock case.
        /// </summary>
        static Upgrade Read(string payload)
        {
            if (payload == null || payload.Length > MaxPayload)
                throw new InvalidDataException("Invalid table payment size.");
            Upgrade operation = JsonConvert.DeserializeObject<Upgrade>(payload,
                new JsonSerializerSettings { MaxDepth = 4 });
            if (operation == null || !Guid.TryParseExact(operation.Id, "N", out _)
                || operation.Character == 0 || operation.World != ZNet.instance.GetWorldUID()
                || !Enum.IsDefined(typeof(EnchantingFeature), operation.Feature)
                || operation.Expected < -1 || operation.Expected
                    >= EnchantingTableUpgrades.GetFeatureMaxLevel((EnchantingFeature)operation.Feature)
                || operation.Materials == null)
                throw new InvalidDataException("Invalid table payment.");
            return operation;
        }
        /// <summary>
        /// One file per operation id in a per-world folder under the private save directory; the
        /// folder is created on demand.
        /// </summary>
        static string PathFor(Upgrade operation)
        {
            string folder = Path.Combine(CharacterCheckpoints.PrivateSaveDirectory(), "table-upgrades",
                operation.World.ToString());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, operation.Id + ".json");
        }
        static void Store(Upgrade operation)
        {
            WholeFile.Replace(PathFor(operation), Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(operation)));
        }
        /// <summary>
        /// Compares every request field except Id, World, Cancelled and Outcome, so a reused id
        /// with different contents is rejected.
        /// </summary>
        static bool SameRequest(Upgrade first, Upgrade second)
        {
            return first.Account == second.Account && first.Character == second.Character
                && first.TableId == second.TableId && first.TableIdentity == second.TableIdentity
                && first.TablePrefab == second.TablePrefab && first.Feature == second.Feature
                && first.Expected == second.Expected && first.NoCost == second.NoCost
                && first.Materials.SequenceEqual(second.Materials);
        }
        /// <summary>
        /// Recomputes the cost for level Expected+1 and sums the submitted stacks by prefab. Both
        /// sides must have the same prefab set and exact totals, e.g. a cost of 10 Wood matches 6+4
        /// Wood but not 11 Wood or an extra prefab. Any item that fails to load, has no stack, or
        /// has a world level below the current one fails the check.
        /// </summary>
        static bool Funded(Upgrade operation)
        {
            Dictionary<string, int> expected = (operation.NoCost
                    ? new List<ConfirmedMaterials.Cost >()
                    : Quote((EnchantingFeature)operation.Feature, operation.Expected + 1))
                .GroupBy(cost => cost.Prefab).ToDictionary(group => group.Key,
                    group => group.Sum(cost => cost.Amount));
            ItemDrop.ItemData[] submitted = operation.Materials
                    .Select(ConfirmedMaterials.LoadItem).ToArray();
            if (submitted.Any(item => item == null || item.m_stack <= 0
                    || item.m_worldLevel < Game.m_worldLevel)) return false;
            Dictionary<string, int> amounts = submitted
                .GroupBy(item => item.m_dropPrefab.name)
                .ToDictionary(group => group.Key, group => group.Sum(item => item.m_stack));
            return expected.Count == amounts.Count
                && expected.All(cost => amounts.TryGetValue(cost.Key, out int amount)
                    && amount == cost.Value);
        }
        /// <summary>
        /// Server side. The character must match the connection's identity, and the account comes
        /// from the connection, not the payload. A known id must repeat the stored request and can
        /// be cancelled only while undecided. A new id is decided as 0 at once if it is cancelled,
        /// unfunded, or NoCost from a non-admin.
        /// </summary>
        static void ReceiveRequest(ZRpc rpc, string payload)
        {
            if (!CharacterCheckpoints.PrivatePeerIdentity(rpc, out string account,
                out _, out long character)) return;
            Upgrade request = Read(payload);
            if (request.Character != character) return;
            request.Account = account;
            string file = PathFor(request);
            Upgrade operation;
            if (File.Exists(file))
            {
                operation = Read(File.ReadAllText(file));
                if (!SameRequest(operation, request)) return;
                if (request.Cancelled && operation.Outcome < 0)
                {
                    operation.Cancelled = true;
                    Store(operation);
                }
            }
            else
            {
                operation = request;
                operation.Outcome = -1;
                ZNetPeer peer = ZNet.instance.GetPeers().Find(value => value.m_rpc == rpc);
                if (operation.Cancelled || !Funded(operation)
                    || (operation.NoCost && !IsAdmin(ZNet.instance, peer.m_socket.GetHostName())))
                {
                    operation.Outcome = 0;
                }
                Store(operation);
            }
            // Decided operations are answered directly, which also covers resends after a
            // decision.
            if (operation.Outcome >= 0)
            {
                rpc.Invoke(DeliveryRpc, JsonConvert.SerializeObject(operation));
                return;
            }
            ZDO table = WorldObjectIdentity.Find(operation.TableId, operation.TableIdentity,
                operation.TablePrefab);
            if (table == null || !table.HasOwner()) return;
            long owner = table.GetOwner();
            if (!Dispatched.TryGetValue(operation.Id, out HashSet<long> owners))
                Dispatched.Add(operation.Id, owners = new HashSet<long>());
            owners.Add(owner);
            // The server owns the table itself, so it applies and completes locally without a
            // round trip.
            if (owner == ZDOMan.GetSessionID())
            {
                int outcome = Apply(operation, out bool changed);
                if (outcome >= 0)
                {
                    Complete(operation, outcome);
                    if (changed) Notify(operation);
                }
            }
            else
                ZNet.instance.GetPeers().Find(peer => peer.IsReady()
                    && peer.m_uid == owner)?.m_rpc.Invoke(OwnerRpc,
                        JsonConvert.SerializeObject(operation));
        }
        /// <summary>
        /// Accepts only a ready, connected peer that this id was forwarded to, only a result that
        /// repeats the stored request, and only outcome 0 or 1.
        /// </summary>
        static void ReceiveResult(ZNetPeer peer, ZRpc rpc, string payload)
        {
            if (peer.m_rpc != rpc || !peer.IsReady() || !rpc.IsConnected()) return;
            Upgrade result = Read(payload);
            string file = PathFor(result);
            if (!File.Exists(file) || !Dispatched.TryGetValue(result.Id, out HashSet<long> owners)
                || !owners.Contains(peer.m_uid)) return;
            Upgrade expected = Read(File.ReadAllText(file));
            if (!SameRequest(expected, result) || result.Outcome < 0 || result.Outcome > 1) return;
            Complete(expected, result.Outcome);
        }
        /// <summary>
        /// The first decided outcome is stored and later ones leave it in place. The stored outcome
        /// is then sent to every ready peer with the same account and character, and to this
        /// machine's own pending request.
        /// </summary>
        static void Complete(Upgrade operation, int outcome)
        {
            if (operation.Outcome < 0)
            {
                operation.Outcome = outcome;
                Store(operation);
            }
            if (pending != null && !leaving && pending.Upgrade.Id == operation.Id)
                pending.Upgrade.Outcome = operation.Outcome;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && CharacterCheckpoints.PrivatePeerIdentity(peer.m_rpc,
                    out string account, out _, out long character)
                    && account == operation.Account && character == operation.Character)
                    peer.m_rpc.Invoke(DeliveryRpc, JsonConvert.SerializeObject(operation));
        }
        /// <summary>
        /// ZDO key for the feature's level, built from the enum name.
        /// </summary>
        static string LevelKey(Upgrade operation)
        {
            return "el.et.v1."
                + ((EnchantingFeature)operation.Feature).ToString();
        }
        /// <summary>
        /// Owner side; -1 means "cannot decide here". A receipt makes every repeat of an id return
        /// the same outcome. A cancelled operation gets 0 even when no table instance is loaded.
        /// Success requires active upgrades, an available feature, the level still equal to
        /// Expected, and full funding.
        /// </summary>
        static int Apply(Upgrade operation, out bool changed)
        {
            changed = false;
            ZDO table = WorldObjectIdentity.Find(operation.TableId,
                operation.TableIdentity, operation.TablePrefab);
            if (table == null || !table.IsOwner()) return -1;
            Dictionary<string, int> receipts = JsonConvert.DeserializeObject<
                Dictionary<string, int>>(table.GetString(ReceiptKey, "{}"));
            if (receipts.TryGetValue(operation.Id, out int recorded)) return recorded;
            GameObject instance = ZNetScene.instance?.FindInstance(table.m_uid);
            EnchantingTable target = instance ? instance.GetComponent<EnchantingTable>() : null;
            // Past this line target can be null only for a cancelled operation, and the condition
            // below stops at !operation.Cancelled before it touches target.
            if (!target && !operation.Cancelled) return -1;
            int outcome = 0;
            if (!operation.Cancelled && Upgradeable((EnchantingFeature)operation.Feature)
                && target.IsFeatureAvailable((EnchantingFeature)operation.Feature)
                && target.GetFeatureLevel((EnchantingFeature)operation.Feature) == operation.Expected
                && Funded(operation))
            {
                // Shared data is stored as level plus two.
                table.Set(LevelKey(operation), operation.Expected + 2);
                outcome = 1;
                changed = true;
            }
            receipts.Add(operation.Id, outcome);
            table.Set(ReceiptKey, JsonConvert.SerializeObject(receipts));
            return outcome;
        }
        /// <summary>
        /// Fires the table's private OnFeatureLevelChanged event through reflection and refreshes
        /// it, but only if the table instance is loaded.
        /// </summary>
        static void Notify(Upgrade operation)
        {
            ZDO table = WorldObjectIdentity.Find(operation.TableId,
                operation.TableIdentity, operation.TablePrefab);
            GameObject instance = table == null ? null
                : ZNetScene.instance?.FindInstance(table.m_uid);
            EnchantingTable target = instance
                ? instance.GetComponent<EnchantingTable>() : null;
            if (!target) return;
            (AccessTools.Field(typeof(EnchantingTable), "OnFeatureLevelChanged")
                .GetValue(target) as Action<EnchantingFeature, int>)?.Invoke(
                    (EnchantingFeature)operation.Feature, operation.Expected + 1);
            target.Refresh();
        }
        /// <summary>
        /// Runs for the local player every frame. When a different player object appears, the saved
        /// operation is restored as cancelled. If the server already decided it, ReceiveRequest
        /// returns that outcome, because cancellation applies only while undecided.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        static void Tick(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (loadedPlayer != __instance)
            {
                loadedPlayer = __instance;
                pending = null;
                leaving = false;
                if (__instance.m_customData.TryGetValue(StateKey, out string encoded))
                {
                    Upgrade operation = JsonConvert.DeserializeObject<Upgrade>(encoded);
                    // The world is checked before Read, which would throw for another world; state
                    // from another world is left in custom data.
                    if (operation.World != ZNet.instance.GetWorldUID()) return;
                    Upgrade upgrade = Read(encoded);
                    upgrade.Cancelled = true;
                    upgrade.Outcome = -1;
                    pending = new Pending { Upgrade = upgrade, Saved = true };
                }
            }
            if (pending == null || leaving) return;
            Upgrade request = pending.Upgrade;
            ConfirmedMaterials.Reservation payment = ConfirmedMaterials.Find(request.Id);
            // No reservation for this id means nothing can be committed or refunded yet.
            if (payment == null) return;
            // If validity is lost before an outcome, the request is marked cancelled, persisted,
            // and resent if it was already sent.
            if (request.Outcome < 0 && !request.Cancelled && pending.Valid != null
                && !pending.Valid())
            {
                request.Cancelled = true;
                __instance.m_customData[StateKey] = JsonConvert.SerializeObject(request);
                if (pending.Saved) Send(request);
            }
            if (request.Outcome >= 0)
            {
                ZDO table = WorldObjectIdentity.Find(request.TableId, request.TableIdentity,
                    request.TablePrefab);
                // Waits until the synced ZDO shows the new level before committing, e.g. Expected
                // 1 waits for a stored value of at least 3; a missing key reads -2.
                if (request.Outcome == 1 && table != null
                    && table.GetInt(LevelKey(request), -2) < request.Expected + 2)
                    return;
                bool success = request.Outcome == 1;
                Action<bool> callback = pending.Callback;
                // The reservation is committed on success and refunded otherwise, then the saved
                // state is removed and the profile saved.
                if (success) payment.Commit(); else payment.Refund();
                __instance.m_customData.Remove(StateKey);
                pending = null;
                Game.instance.SavePlayerProfile(false, false);
                if (success && !__instance.IsDead())
                    __instance.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize( request.Expected < 0
                            ? "$mod_epicloot_unlockmessage" : "$mod_epicloot_upgrademessage",
                            EnchantingTableUpgrades.GetFeatureName(
                                (EnchantingFeature)request.Feature),
                            (request.Expected + 1).ToString()));
                callback?.Invoke(success);
            }
            else if (Time.realtimeSinceStartup >= nextRequest)
            {
                // Not yet saved: sending is deferred to the reservation's outcome callback, under
                // the same replacement and logout checks as in Request.
                if (!pending.Saved)
                {
                    Pending waiting = pending;
                    payment.WaitForOutcome(() =>
                    {
                        if (pending == waiting && !leaving)
                        {
                            waiting.Saved = true;
                            Send(request);
                        }
                    });
                }
                else
                    Send(request);
            }
        }
        /// <summary>
        /// Persists the pending operation as cancelled; leaving blocks further sends and
        /// deliveries, and the next load resends it as a cancellation.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Game), "Shutdown")]
        static void BeforeLogout()
        {
            if (pending == null) return;
            pending.Upgrade.Cancelled = true;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.m_customData[StateKey] =
                    JsonConvert.SerializeObject(pending.Upgrade);
            leaving = true;
        }
        /// <summary>
        /// Exceptions from handlers, including Read's InvalidDataException, are logged. The
        /// operation stays undecided, so a later resend can still settle it.
        /// </summary>
        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception exception)
            {
                logger.LogError("Table payment remains pending: "
                    + exception.GetBaseException());
            }
        }
    }
}
