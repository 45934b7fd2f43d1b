/*
 * Patches the game's fermenter so that the local player's interaction either fills nearby empty
 * barrels one at a time or taps every nearby ready barrel. Each batch runs as a coroutine that
 * waits for each barrel to answer before it moves on. A deposit removes one ingredient from the
 * bag or a chest and writes a payment record into the player's custom data. It then sends a place
 * RPC to the barrel's owner, who adds the item, stores a receipt on the barrel's ZDO and replies;
 * the reply deletes the record or refunds the item. A slow-update pass resends or settles records
 * left open, and a generation counter stops stale coroutines after shutdown or a player change.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static EpicLootProgressionFix.Plugin;
namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class BulkFermenting
    {
        private const string PlaceRpc = "ProgressionFixFermenterPlace";
        private const string ReceiptRpc = "ProgressionFixFermenterReceipt";
        /// <summary>
        /// Payment record keys are this prefix, then the barrel identity and the transaction id as
        /// 16 hex digits each, joined by a dot; Reconcile and Settle select records by these key
        /// parts.
        /// </summary>
        private const string PaymentKey = "ProgressionFix.FermenterPayment.";
        /// <summary>
        /// ZDO key for a random per-barrel identity, so saved payment records stay tied to one
        /// barrel across sessions.
        /// </summary>
        private static readonly int IdentityKey = StringExtensionMethods.GetStableHashCode("ProgressionFix.FermenterIdentity");
        /// <summary>
        /// ZDO key for the serialized (transaction, accepted) list that the barrel's owner appends
        /// to in Place.
        /// </summary>
        private static readonly int ReceiptsKey = StringExtensionMethods.GetStableHashCode("ProgressionFix.FermenterReceipts");
        /// <summary>
        /// Delegates bound by reflection to non-public Fermenter methods; Content is the stored
        /// item's hash, zero when the barrel is empty.
        /// </summary>
        private static readonly Func<Fermenter, int> Content = AccessTools.MethodDelegate<Func<Fermenter, int>>(AccessTools.Method(typeof(Fermenter), "GetContent"));
        private static readonly Func<Fermenter, double> Elapsed = AccessTools.MethodDelegate<Func<Fermenter, double>>(AccessTools.Method(typeof(Fermenter), "GetFermentationTime"));
        private static readonly Action<Fermenter, long, int, bool> AddItem = AccessTools.MethodDelegate<Action<Fermenter, long, int, bool>>(AccessTools.Method(typeof(Fermenter), "RPC_AddItem"));
        private static readonly Action<Fermenter, float, bool> UpdateCover = AccessTools.MethodDelegate<Action<Fermenter, float, bool>>(AccessTools.Method(typeof(Fermenter), "UpdateCover"));
        /// <summary>
        /// In-flight deposits of this session keyed by transaction id; Settle hands a waiting Fill
        /// its answer through these and takes the refund source from them.
        /// </summary>
        private static readonly Dictionary<long, Placement> Placements = new Dictionary<long, Placement>();
        /// <summary>
        /// Transactions already warned about in Reconcile, so the warning shows once per session.
        /// </summary>
        private static readonly HashSet<long> uncertainPayments = new HashSet<long>();
        /// <summary>
        /// True while a Fill or Tap batch runs; it blocks new batches and switches hover text to a
        /// status line, with tapping choosing which status.
        /// </summary>
        private static bool running;
        private static bool tapping;
        /// <summary>
        /// Bumped by Shutdown; each coroutine captures it at start and stops as soon as it differs.
        /// </summary>
        private static int playerGeneration;

        /// <summary>
        /// Chest is null for bag items; when set, the chest is saved after its inventory changes.
        /// </summary>
        internal sealed class Supply { internal ItemDrop.ItemData Item; internal Inventory Inventory; internal object Chest; }
        /// <summary>
        /// Rejected marks a refund deferred because the player was dead; FullReceiptHistory is
        /// false for records read without the trailing flag.
        /// </summary>
        private sealed class Payment
        {
            internal long Barrel, Transaction, World;
            internal string Prefab;
            internal bool Cheated, Rejected, FullReceiptHistory;
            internal ItemDrop.ItemData Item;
        }
        /// <summary>
        /// Accepted stays null until a receipt arrives; a null Source sends any refund to the
        /// player's bag instead of the original inventory.
        /// </summary>
        private sealed class Placement
        {
            internal Supply Source;
            internal ItemDrop.ItemData Paid;
            internal Vector3 ReturnPosition;
            internal float Sent;
            internal bool? Accepted;
        }
        /// <summary>
        /// Runs only when the crafty-boxes plugin is loaded; GetType with true throws if its
        /// fermenter overlay class is missing, and the prefix returns false so that overlay's
        /// add-switch hover method never runs.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var plugin)) return;
            var overlay = plugin.Instance.GetType().Assembly.GetType(
                "AzuCraftyBoxes.Patches.OverrideHoverTextFermenter", true);
            harmony.Patch(AccessTools.Method(overlay, "UpdateAddSwitchHoverText"),
                new HarmonyMethod(typeof(BulkFermenting), nameof(ReplaceList)));
        }
        private static bool ReplaceList() => false;

        /// <summary>
        /// Ready needs stored content and elapsed time strictly greater than the fermentation
        /// duration.
        /// </summary>
        private static bool Ready(Fermenter station)
        {
            return Content(station) != 0 && Elapsed(station) > station.m_fermentationDuration;
        }
        /// <summary>
        /// Recipes without an input prefab are ignored; a match is by prefab name.
        /// </summary>
        private static bool Allowed(Fermenter station, string prefab)
        {
            return station.m_conversion
                .Any(recipe => recipe.m_from && recipe.m_from.name == prefab);
        }
        /// <summary>
        /// Returns null when the station can take an ingredient, otherwise the first failing reason
        /// in this order: network view, ward access, occupied, roof, then cover below 0.7 (roofed
        /// with cover 0.65 gives the exposed token).
        /// </summary>
        private static string Unavailable(Fermenter station, long playerId)
        {
            var view = station ? station.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return "Fermenter unavailable";
            if (!WardAccess.Allowed(station, playerId)) return "$piece_noaccess";
            if (Content(station) != 0) return "Fermenter is occupied";
            Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool roofed);
            if (!roofed) return "$piece_fermenter_needroof";
            return cover < .7f ? "$piece_fermenter_exposed" : null;
        }
        /// <summary>
        /// Looks in the bag first, then chests, in recipe order. Bulk mode takes the first
        /// non-favorite stack whose drop prefab matches; single mode looks the item up by shared
        /// name, without the favorite check. When prefab is given, only that recipe is tried, so
        /// Fill keeps one ingredient for the whole batch.
        /// </summary>
        internal static Supply Select(Fermenter station, Player player, bool bulk, string prefab = null)
        {
            var recipes = station.m_conversion
                .Where(recipe => recipe.m_from && (prefab == null || recipe.m_from.name == prefab)).ToArray();
            var inventory = player.GetInventory();
            foreach (var recipe in recipes)
            {
                var item = bulk
                    ? inventory.GetAllItems().FirstOrDefault(candidate => candidate.m_dropPrefab
                        && candidate.m_dropPrefab.name == recipe.m_from.name
                        && candidate.m_stack > 0
                        && !FavoriteProtection.IsFavorite(player, candidate))
                    : inventory.GetItem(recipe.m_from.m_itemData.m_shared.m_name);
                // The name lookup can return an item with no drop prefab or one that is not an
                // accepted input, so both are checked again.
                if (item == null || item.m_stack <= 0 || !item.m_dropPrefab
                    || !Allowed(station, item.m_dropPrefab.name)) continue;
                if (prefab != null && item.m_dropPrefab.name != prefab) continue;
                return new Supply { Inventory = inventory, Item = item };
            }
            // Chest search is limited to inputs this station may pull; single mode asks for any of
            // them at once, while bulk tries each name in recipe order.
            var names = recipes.Select(recipe => recipe.m_from.name)
                .Where(name => BulkProcessing.CanPull(station, name)).ToArray();
            if (!bulk)
            {
                var current = BulkProcessing.ChestSupply(station, names, false);
                return current.Item2 == null ? null : new Supply { Inventory = current.Item1, Item = current.Item2, Chest = current.Item3 };
            }
            foreach (var name in names)
            {
                var chest = BulkProcessing.ChestSupply(station, name);
                if (chest.Item2 != null) return new Supply { Inventory = chest.Item1, Item = chest.Item2, Chest = chest.Item3 };
            }
            return null;
        }
        /// <summary>
        /// The set removes duplicates, since one barrel can have several colliders; the target
        /// sorts first (-1 is below any squared distance), and the rest follow nearest first.
        /// </summary>
        private static List<Fermenter> Nearby(Fermenter target, float radius)
        {
            var stations = new HashSet<Fermenter> { target };
            foreach (var collider in Physics.OverlapSphere(target.transform.position, radius))
            {
                var station = collider.GetComponentInParent<Fermenter>();
                if (station) stations.Add(station);
            }
            return stations.OrderBy(station => station == target ? -1f : (station.transform.position - target.transform.position).sqrMagnitude)
                .ToList();
        }
        /// <summary>
        /// Counts units of prefab in the bag plus chests reachable from the stations; bulk counts
        /// every warded-accessible barrel in radius, single only the target, and only barrels that
        /// accept and may pull the prefab.
        /// </summary>
        private static int Stock(Fermenter target, Player player, string prefab, bool bulk, float radius)
        {
            IEnumerable<Fermenter> stations = bulk
                ? Nearby(target, radius).Where(station => WardAccess.Allowed(station, player.GetPlayerID()))
                : new[] { target };
            return BulkProcessing.BagStock(player, prefab, bulk)
                + BulkProcessing.ChestStock(stations.Where(station => Allowed(station, prefab) && BulkProcessing.CanPull(station, prefab)), prefab, bulk);
        }
        /// <summary>
        /// Gives the supply of the first station, in order, that can take something now; Interact
        /// uses it both to decide whether to start and to pick the batch's prefab.
        /// </summary>
        private static Supply FirstSupply(IEnumerable<Fermenter> stations, Player player, bool bulk)
        {
            foreach (var station in stations)
            {
                if (Unavailable(station, player.GetPlayerID()) != null) continue;
                var supply = Select(station, player, bulk);
                if (supply != null) return supply;
            }
            return null;
        }

        /// <summary>
        /// Empty means the target is empty and accessible, so its title and add prompt are
        /// rewritten; Reason comes from Unavailable, Action replaces the add prompt and Appended is
        /// added at the end.
        /// </summary>
        private sealed class PreviewLines
        {
            internal bool Empty;
            internal string Reason, Action, Appended;
        }
        /// <summary>
        /// Hands HoverPreviews the station, the state flags and the radius, together with a
        /// callback that builds the lines.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        private static void Preview(Fermenter __instance, ref string __result)
        {
            var player = Player.m_localPlayer;
            var view = __instance.GetComponent<ZNetView>();
            if (!player || !view || !view.IsValid()) return;
            bool ready = Ready(__instance);
            bool bulk = BulkPickup.TryGetHarvestRadius(out float radius, true);
            var preview = HoverPreviews.Get(__instance, 0, HoverPreviews.With(HoverPreviews.Flags(running, tapping, ready, bulk), radius),
                () => Lines(__instance, player, ready, bulk, radius));
            if (preview.Empty)
            {
                var localization = Localization.instance;
                // The title is replaced only when the text has a second line and starts with the
                // localized name; everything from the first newline is kept, giving "name ( empty,
                // reason )" followed by the details.
                int detail = __result.IndexOf('\n');
                if (detail >= 0 && __result.StartsWith(localization.Localize(__instance.m_name), StringComparison.Ordinal))
                    __result = localization.Localize(__instance.m_name + " ( $piece_container_empty"
                        + (preview.Reason == null ? "" : ", " + preview.Reason) + " )")
                        + __result.Substring(detail);
                string add = localization.Localize("$piece_fermenter_add");
                // Only the last occurrence of the add prompt is replaced.
                int index = __result.LastIndexOf(add, StringComparison.Ordinal);
                if (index >= 0) __result = __result.Remove(index, add.Length).Insert(index, preview.Action);
            }
            if (preview.Appended != null) __result += preview.Appended;
        }
        /// <summary>
        /// A ready barrel gets only a tap hint, and only in bulk mode. Otherwise an empty,
        /// accessible target gets a single-add line with its stock count. Bulk mode then appends
        /// what the first fillable nearby barrel would receive, with the stock counted over the
        /// radius.
        /// </summary>
        private static PreviewLines Lines(Fermenter target, Player player, bool ready, bool bulk, float radius)
        {
            var localization = Localization.instance;
            var result = new PreviewLines();
            bool busy = running;
            string status = tapping ? "Tapping fermenters" : "Loading fermenters";
            if (ready)
            {
                if (!bulk) return result;
                // While a batch runs, counting is skipped and the hint shows the status instead.
                int readyCount = busy ? 0 : Tappable(target, player, radius).Count;
                if (busy || readyCount > 0) result.Appended = BulkPickup.Hint(busy ? status : $"Tap nearby fermenters ({readyCount} ready)");
                return result;
            }

            // A barrel that is fermenting or warded against the player keeps the game's own title
            // and prompt.
            if (Content(target) == 0 && WardAccess.Allowed(target, player.GetPlayerID()))
            {
                result.Empty = true;
                result.Reason = Unavailable(target, player.GetPlayerID());
                var supply = busy || result.Reason != null ? null : Select(target, player, false);
                result.Action = busy ? status
                    : supply == null ? localization.Localize(result.Reason ?? "$msg_noprocessableitems")
                    : "Add " + localization.Localize(supply.Item.m_shared.m_name)
                        + " (" + Stock(target, player, supply.Item.m_dropPrefab.name, false, 0).ToString() + ")";
            }
            if (!bulk) return result;
            var next = busy ? null : FirstSupply(Nearby(target, radius), player, true);
            result.Appended = BulkPickup.Hint(busy ? status : next == null
                ? "No nearby fermenter can accept an available base"
                : "Fill nearby fermenters with " + localization.Localize(next.Item.m_shared.m_name)
                    + " (" + Stock(target, player, next.Item.m_dropPrefab.name, true, radius).ToString() + ")");
            return result;
        }
        /// <summary>
        /// Runs before other prefixes. Other users fall through to the game, and ready barrels go
        /// to TapNearby. Returning false skips the game's Interact, with __result telling whether
        /// anything happened.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact)), HarmonyPriority(Priority.First)]
        private static bool Interact(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (user != Player.m_localPlayer) return true;
            if (Ready(__instance)) return TapNearby(__instance, (Player)user, hold, ref __result);
            __result = false;
            // A hold or a running batch is swallowed, so a held key cannot start a batch twice.
            if (hold || running) return false;
            if (Content(__instance) == 0) UpdateCover(__instance, 0, true);
            bool bulk = BulkPickup.TryGetHarvestRadius(out float radius);
            // Single mode on an occupied barrel is left to the game.
            if (!bulk && Content(__instance) != 0) return true;
            var player = (Player)user;
            // Single mode gives the game's no-access message; in bulk, warded barrels are skipped
            // later by Unavailable.
            if (!bulk && !WardAccess.Allowed(__instance, player.GetPlayerID()))
            {
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return false;
            }
            var stations = bulk ? Nearby(__instance, radius) : new List<Fermenter> { __instance };
            var supply = FirstSupply(stations, player, bulk);
            if (supply == null)
            {
                player.Message(MessageHud.MessageType.Center, bulk
                    ? "No nearby fermenter can accept an available base"
                    : Unavailable(__instance, player.GetPlayerID()) ?? "$msg_noprocessableitems");
                return false;
            }
            __result = true;
            // The prefab of the first supply is fixed for the whole batch.
            player.StartCoroutine(Fill(stations, player, bulk, supply.Item.m_dropPrefab.name));
            return false;
        }
        /// <summary>
        /// Visits stations in order and deposits one unit per usable barrel, waiting for each
        /// owner's answer. The record is written before the RPC, so an interrupted session leaves a
        /// record for Reconcile. A timeout stops the batch but keeps the record for resending.
        /// </summary>
        private static IEnumerator Fill(List<Fermenter> stations, Player player, bool bulk, string prefab)
        {
            running = true;
            int generation = playerGeneration;
            try
            {
                foreach (var station in stations)
                {
                    // Stops if the player was destroyed, replaced or died mid-batch.
                    if (!player || player != Player.m_localPlayer || player.IsDead()) yield break;
                    if (Unavailable(station, player.GetPlayerID()) != null || !Allowed(station, prefab)) continue;
                    UpdateCover(station, 0, true);
                    var supply = Select(station, player, bulk, prefab);
                    if (supply == null) continue;
                    var view = station.GetComponent<ZNetView>();
                    // Ownership is taken first because Identity creates an id only on the owner.
                    StationOwnership.TakeOver(view);
                    long identity = Identity(view);
                    // If the takeover has not applied yet, no id exists and the barrel is skipped.
                    if (identity == 0) continue;
                    // The paid clone is one unit with the source slot's grid position, so a refund
                    // can return it to the same slot.
                    var paid = supply.Item.Clone();
                    paid.m_stack = 1;
                    paid.m_gridPos = supply.Item.m_gridPos;
                    // Nothing is recorded unless the removal succeeded.
                    if (!supply.Inventory.RemoveOneItem(supply.Item)) continue;
                    if (supply.Chest != null) BulkProcessing.SaveChest(supply.Chest);
                    var payment = new Payment
                    {
                        FullReceiptHistory = true, Barrel = identity, Transaction = NewIdentity(),
                        World = ZNet.instance.GetWorldUID(), Prefab = prefab,
                        Cheated = paid.m_cheated, Item = paid
                    };
                    Record(player, payment);
                    var placement = new Placement
                    {
                        Source = supply, Paid = paid,
                        ReturnPosition = player.transform.position + Vector3.up
                    };
                    Send(view, payment, placement);
                    // Real time is used, so the five-second wait is measured in real seconds
                    // whatever the game's time scale.
                    float deadline = Time.realtimeSinceStartup + 5;
                    while (generation == playerGeneration && placement.Accepted == null && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    if (generation != playerGeneration) yield break;
                    if (placement.Accepted == null)
                    {
                        // Clearing Source sends a later rejection refund to the bag; the placement
                        // stays registered, so Reconcile waits ten seconds from Sent before
                        // resending.
                        placement.Source = null;
                        player.Message(MessageHud.MessageType.Center, "The fermenter did not respond.");
                        yield break;
                    }
                    // One frame passes between barrels.
                    yield return null;
                }
            }
            finally { if (generation == playerGeneration) running = false; }
        }
        private static List<Fermenter> Tappable(Fermenter target, Player player, float radius)
        {
            return Nearby(target, radius).Where(station => Ready(station)
                && WardAccess.Allowed(station, player.GetPlayerID())).ToList();
        }
        /// <summary>
        /// Returning true lets the game tap the single barrel: on hold, without a bulk radius, or
        /// when nothing nearby is ready.
        /// </summary>
        private static bool TapNearby(Fermenter target, Player player, bool hold, ref bool result)
        {
            if (hold || !BulkPickup.TryGetHarvestRadius(out float radius)) return true;
            result = false;
            if (running) return false;
            var ready = Tappable(target, player, radius);
            if (ready.Count == 0) return true;
            result = true;
            player.StartCoroutine(Tap(ready, player));
            return false;
        }
        /// <summary>
        /// Takes ownership, invokes the game's tap RPC, then waits up to five real seconds for the
        /// barrel to stop being ready or to disappear; a barrel still ready after that stops the
        /// batch.
        /// </summary>
        private static IEnumerator Tap(List<Fermenter> stations, Player player)
        {
            running = tapping = true;
            int generation = playerGeneration;
            try
            {
                foreach (var station in stations)
                {
                    if (!player || player != Player.m_localPlayer || player.IsDead()) yield break;
                    var view = station ? station.GetComponent<ZNetView>() : null;
                    if (!view || !view.IsValid() || !Ready(station) || !WardAccess.Allowed(station, player.GetPlayerID())) continue;
                    StationOwnership.TakeOver(view);
                    view.InvokeRPC("RPC_Tap");
                    float deadline = Time.realtimeSinceStartup + 5;
                    while (generation == playerGeneration && station && view.IsValid()
                            && Ready(station) && Time.realtimeSinceStartup < deadline)
                        yield return null;
                    if (generation != playerGeneration) yield break;
                    if (station && view.IsValid() && Ready(station))
                    {
                        player.Message(MessageHud.MessageType.Center, "The fermenter did not respond.");
                        yield break;
                    }
                    yield return null;
                }
            }
            finally { if (generation == playerGeneration) running = tapping = false; }
        }
        /// <summary>
        /// Every valid fermenter registers both RPCs at Awake; the handlers capture this station
        /// and view.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Awake))]
        private static void Register(Fermenter __instance, ZNetView ___m_nview)
        {
            if (!___m_nview || !___m_nview.IsValid()) return;
            ___m_nview.Register<long, string, bool>(PlaceRpc, (sender, transaction, prefab, cheated)
                => Place(__instance, ___m_nview, sender, transaction, prefab, cheated));
            ___m_nview.Register<long, bool>(ReceiptRpc, (sender, transaction, accepted)
                => Receipt(___m_nview, sender, transaction, accepted));
        }

        /// <summary>
        /// Only the owner assigns an id, so non-owners read zero until the owner has stored one.
        /// </summary>
        private static long Identity(ZNetView view)
        {
            var data = view.GetZDO();
            long identity = data.GetLong(IdentityKey);
            if (identity == 0 && view.IsOwner()) data.Set(IdentityKey, identity = NewIdentity());
            return identity;
        }
        /// <summary>
        /// Uses the first eight bytes of a fresh GUID; zero is retried because zero means no
        /// identity here and in Reconcile.
        /// </summary>
        private static long NewIdentity()
        {
            long identity;
            do identity = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            while (identity == 0);
            return identity;
        }
        /// <summary>
        /// ToArray snapshots the matches, so callers can remove entries from m_customData while
        /// looping.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Payments(Player player,
            string prefix = PaymentKey)
            => player.m_customData.Where(entry => entry.Key.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
        /// <summary>
        /// The item goes through a one-slot inventory save so all its data round-trips. Fields are
        /// written as World, Prefab, Cheated, Rejected, item package, FullReceiptHistory, the order
        /// Read expects. Writing the same key again overwrites it; for example, identity 255
        /// becomes 00000000000000ff.
        /// </summary>
        private static void Record(Player player, Payment payment)
        {
            var holder = new Inventory("", null, 1, 1);
            holder.AddItem(payment.Item.Clone(), new Vector2i(0, 0));
            var saved = new ZPackage();
            holder.Save(saved);
            var record = new ZPackage();
            record.Write(payment.World);
            record.Write(payment.Prefab);
            record.Write(payment.Cheated);
            record.Write(payment.Rejected);
            record.Write(saved);
            record.Write(payment.FullReceiptHistory);
            player.m_customData[PaymentKey + payment.Barrel.ToString("x16") + "."
                + payment.Transaction.ToString("x16")] = record.GetBase64();
        }
        private static Payment Read(KeyValuePair<string, string> entry)
        {
            // The key after the prefix splits into barrel and transaction hex ids; all 16 digits
            // parse back as two's complement, so negative ids round-trip.
            var identities = entry.Key.Substring(PaymentKey.Length).Split('.');
            var record = new ZPackage(entry.Value);
            var payment = new Payment
            {
                Barrel = long.Parse(identities[0], System.Globalization.NumberStyles.HexNumber),
                Transaction = long.Parse(identities[1], System.Globalization.NumberStyles.HexNumber),
                World = record.ReadLong(), Prefab = record.ReadString(),
                Cheated = record.ReadBool(), Rejected = record.ReadBool()
            };
            var holder = new Inventory("", null, 1, 1);
            holder.Load(record.ReadPackage());
            // A record ending before the trailing flag reads as false.
            payment.FullReceiptHistory = record.GetPos() < record.Size() && record.ReadBool();
            payment.Item = holder.GetAllItems().FirstOrDefault();
            return payment;
        }
        /// <summary>
        /// Stamps the send time, registers the placement and sends the place RPC to the barrel's
        /// current owner.
        /// </summary>
        private static void Send(ZNetView view, Payment payment, Placement placement)
        {
            placement.Sent = Time.realtimeSinceStartup;
            Placements[payment.Transaction] = placement;
            view.InvokeRPC(view.GetZDO().GetOwner(), PlaceRpc,
                payment.Transaction, payment.Prefab, payment.Cheated);
        }
        /// <summary>
        /// Runs only on the owner. A transaction that already has a receipt repeats its stored
        /// answer without adding again, so resends never fill twice. Otherwise it checks
        /// availability for the sender's player, calls the game's add handler and confirms by
        /// comparing the stored content hash with the prefab hash.
        /// </summary>
        private static void Place(Fermenter station, ZNetView view, long sender,
            long transaction, string prefab, bool cheated)
        {
            if (!view.IsValid() || !view.IsOwner()) return;
            var receipts = Receipts(view.GetZDO());
            int index = receipts.FindIndex(receipt => receipt.Item1 == transaction);
            bool accepted;
            if (index >= 0) accepted = receipts[index].Item2;
            else
            {
                accepted = Unavailable(station, SenderPlayerId(sender)) == null
                    && Allowed(station, prefab);
                if (accepted)
                {
                    UpdateCover(station, 0, true);
                    AddItem(station, sender, prefab.GetStableHashCode(), cheated);
                    accepted = Content(station) == prefab.GetStableHashCode();
                }
                // Each new transaction appends one entry, and the whole list is rewritten as a
                // count followed by pairs.
                receipts.Add((transaction, accepted));
                var package = new ZPackage();
                package.Write(receipts.Count);
                foreach (var receipt in receipts) { package.Write(receipt.Item1); package.Write(receipt.Item2); }
                view.GetZDO().Set(ReceiptsKey, package.GetArray());
            }
            // The answer goes only to the sender.
            view.InvokeRPC(sender, ReceiptRpc, transaction, accepted);
        }
        /// <summary>
        /// Reads the count-then-pairs layout that Place writes; a missing key gives an empty list.
        /// </summary>
        private static List<(long, bool)> Receipts(ZDO data)
        {
            var receipts = new List<(long, bool)>();
            byte[] bytes = data.GetByteArray(ReceiptsKey);
            if (bytes == null) return receipts;
            var package = new ZPackage(bytes);
            for (int count = package.ReadInt(); count > 0; count--)
                receipts.Add((package.ReadLong(), package.ReadBool()));
            return receipts;
        }
        /// <summary>
        /// Prefers a loaded Player owned by the sender, then the peer's character ZDO, but only if
        /// it is a Player owned by that sender; otherwise zero.
        /// </summary>
        private static long SenderPlayerId(long sender)
        {
            var local = Player.GetAllPlayers()
                .FirstOrDefault(candidate => candidate.GetOwner() == sender);
            if (local) return local.GetPlayerID();
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady()) return 0;
            var character = ZDOMan.instance.GetZDO(peer.m_characterID);
            return character != null
                && character.GetPrefab() == "Player".GetStableHashCode()
                && character.GetOwner() == sender
                ? character.GetLong(ZDOVars.s_playerID) : 0L;
        }
        private static void Receipt(ZNetView view, long sender, long transaction, bool accepted)
        {
            // Receipts count only when they come from the barrel's current owner.
            if (view.IsValid() && view.GetZDO().GetOwner() == sender) Settle(transaction, accepted);
        }
        /// <summary>
        /// Finds the record by transaction suffix; with no record, duplicate or late receipts do
        /// nothing. The placement is unregistered, and a waiting Fill sees Accepted. Acceptance
        /// deletes the record, and rejection refunds it.
        /// </summary>
        private static void Settle(long transaction, bool accepted)
        {
            var player = Player.m_localPlayer;
            if (!player) return;
            string suffix = "." + transaction.ToString("x16");
            var entry = Payments(player).FirstOrDefault(candidate => candidate.Key.EndsWith(suffix, StringComparison.Ordinal));
            if (entry.Key == null) return;
            Placements.TryGetValue(transaction, out var placement);
            Placements.Remove(transaction);
            if (placement != null) placement.Accepted = accepted;
            if (accepted) player.m_customData.Remove(entry.Key);
            else Refund(player, entry.Key, Read(entry), placement);
        }
        /// <summary>
        /// Uses the session clone when present, else the saved item.
        /// </summary>
        private static void Refund(Player player, string key, Payment payment,
            Placement placement)
        {
            var item = placement?.Paid ?? payment.Item;
            // A dead player's record is marked rejected and kept, so RefundSaved pays it back on
            // respawn.
            if (player.IsDead())
            {
                if (!payment.Rejected) { payment.Rejected = true; Record(player, payment); }
                return;
            }
            // The record is removed before the item is returned, so a second settle finds nothing
            // to refund.
            player.m_customData.Remove(key);
            var source = placement?.Source;
            if (source != null)
            {
                var inventory = source.Inventory;
                // The original slot is tried only when empty, then any slot, then the item is
                // dropped at the return position.
                bool restored = inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) == null
                    && inventory.AddItem(item, item.m_gridPos);
                if (!restored) restored = inventory.AddItem(item);
                if (restored) { if (source.Chest != null) BulkProcessing.SaveChest(source.Chest); }
                else ItemDrop.DropItem(item, 1, placement.ReturnPosition, Quaternion.identity);
                return;
            }
            if (!player.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
        }
        /// <summary>
        /// Runs on every client for each loaded barrel, but handles only the local player's records
        /// for this barrel's identity in the current world. It refunds deferred rejections, settles
        /// from receipts already on the barrel, warns on some older records, waits ten seconds
        /// after a send, then resends.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), nameof(Fermenter.SlowUpdate))]
        private static void Reconcile(ZNetView ___m_nview)
        {
            if (!___m_nview || !___m_nview.IsValid()) return;
            long identity = Identity(___m_nview);
            var player = Player.m_localPlayer;
            if (identity == 0 || !player) return;
            foreach (var entry in Payments(player, PaymentKey + identity.ToString("x16") + "."))
            {
                var payment = Read(entry);
                if (payment.World != ZNet.instance.GetWorldUID()) continue;
                if (payment.Rejected) { Refund(player, entry.Key, payment, null); continue; }
                var receipts = Receipts(___m_nview.GetZDO());
                var settled = receipts.FirstOrDefault(candidate => candidate.Item1 == payment.Transaction);
                // Transaction ids are never zero, so a zero Item1 is the default tuple, meaning no
                // receipt.
                if (settled.Item1 != 0) { Settle(payment.Transaction, settled.Item2); continue; }
                // A record without full receipt history is left unresolved once the barrel holds
                // 32 or more receipts.
                if (!payment.FullReceiptHistory && receipts.Count >= 32)
                {
                    if (uncertainPayments.Add(payment.Transaction))
                    {
                        player.Message(MessageHud.MessageType.Center, "This fermenter's old payment needs the server owner's help.");
                        Debug.LogWarning("Unresolved fermenter payment " + payment.Transaction.ToString("x16")
                            + " predates complete barrel receipts.");
                    }
                    continue;
                }
                if (Placements.TryGetValue(payment.Transaction, out var local)
                        && Time.realtimeSinceStartup - local.Sent < 10) continue;
                // An unowned barrel is claimed so the resent RPC reaches this client.
                if (___m_nview.GetZDO().GetOwner() == 0) ___m_nview.ClaimOwnership();
                // The existing placement is reused so a waiting Fill still gets the answer; a new
                // one has no Source, so a refund goes to the bag.
                Send(___m_nview, payment, local ?? new Placement
                {
                    ReturnPosition = player.transform.position + Vector3.up
                });
            }
        }
        /// <summary>
        /// On spawn, pays back every record marked rejected, for any barrel.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void RefundSaved(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            foreach (var entry in Payments(__instance))
            {
                var payment = Read(entry);
                if (payment.Rejected) Refund(__instance, entry.Key, payment, null);
            }
        }
        /// <summary>
        /// Resets when a different player becomes the local player.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        private static void NewPlayer(Player __instance)
        { if (Player.m_localPlayer != __instance) Shutdown(); }
        /// <summary>
        /// The bump makes running coroutines exit; saved payment records in custom data are kept
        /// for later reconciling.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Shutdown()
        {
            playerGeneration++;
            running = tapping = false;
            Placements.Clear();
            uncertainPayments.Clear();
        }
    }
}
