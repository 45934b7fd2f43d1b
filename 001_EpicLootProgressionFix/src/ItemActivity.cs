/*
 * Records where the local player's items come from and where they go. A Harmony prefix calls Enter
 * to snapshot the inventory, and the finalizer calls Exit to diff it and report the changes.
 * Contexts nest through Previous, and Exit folds a child's changes into the parent's snapshot so
 * each change is reported only once. Inventory calls made outside any context use a depth-counted
 * implicit snapshot and are reported as chest moves or unknown gains. Other prefixes set a shared
 * current source, and ItemDrop.Awake stamps that text onto new drops for a later pickup to read.
 * All of this is static state used without locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ItemActivity
{
    /// <summary>
    /// Custom-data key under which a unique item keeps its tracking id, so the id stays with the
    /// item.
    /// </summary>
    internal const string TrackingKey = "valheim.epiclootprogressionfix.item-activity";
    /// <summary>
    /// Key in a drop's network data that holds its origin text. Stamp writes it, Pickups reads it,
    /// and LooseMerges may overwrite it with "mixed".
    /// </summary>
    internal static readonly int OriginKey = "valheim.epiclootprogressionfix.item-activity.origin".GetStableHashCode();
    /// <summary>
    /// Field accessors that read private game fields directly, with no reflection lookup on each
    /// call.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static readonly AccessTools.FieldRef<StoreGui, Trader> StoreTrader = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
    private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropView = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Player, bool> Loading = AccessTools.FieldRefAccess<Player, bool>("m_isLoading");
    /// <summary>
    /// Maps a container's inventory back to its Container. The chest response handler gets only the
    /// inventory and needs the owning Container. The weak table holds no container alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, Container> Containers = new();
    /// <summary>
    /// Component whose patched method is running now. Drops created during that call are stamped
    /// with its description.
    /// </summary>
    private static Component? origin;
    /// <summary>
    /// Origin text carried into a deferred loot coroutine, used when origin is null.
    /// </summary>
    private static string? carriedOrigin;
    /// <summary>
    /// Top of the explicit context stack. While it is non-null, implicit tracking does nothing.
    /// </summary>
    private static Context? context;
    /// <summary>
    /// Nesting depth of patched inventory calls. Only the outermost call takes and reports the
    /// implicit snapshot.
    /// </summary>
    private static int implicitDepth;
    private static Dictionary<Key, Entry>? implicitBefore;
    /// <summary>
    /// Merge state for one AutoStackItems call: the surviving drop, its origin, and whether a
    /// differently tagged pile was absorbed.
    /// </summary>
    private static ItemDrop? merging;
    private static string? mergedOrigin;
    private static bool mixed;

    /// <summary>
    /// Snapshot key. Stacks with the same name and quality combine, while unique items stay apart
    /// through Identity.
    /// </summary>
    private struct Key : IEquatable<Key>
    {
        internal string? Item;
        internal int Quality;
        internal object? Identity;
        /// <summary>
        /// Identity is compared with object.Equals. A tracking-id string matches by value, and an
        /// untracked item object matches only by reference.
        /// </summary>
        public bool Equals(Key other) => Item == other.Item && Quality == other.Quality && Equals(Identity, other.Identity);
        public override bool Equals(object? other) => other is Key key && Equals(key);
        /// <summary>
        /// Combines the fields with a factor of 31. For Item hash h, Quality 2 and no Identity, the
        /// result is (h*31+2)*31.
        /// </summary>
        public override int GetHashCode() => (((Item?.GetHashCode() ?? 0) * 31 + Quality) * 31) + (Identity?.GetHashCode() ?? 0);
    }

    private sealed class Entry
    {
        internal int Count;
        internal ItemDrop.ItemData Item = null!;
    }

    /// <summary>
    /// One net count change for a key. A positive Delta is a gain and a negative one is a loss.
    /// </summary>
    private struct Change
    {
        internal Key Key;
        internal ItemDrop.ItemData Item;
        internal int Delta;
    }

    /// <summary>
    /// One patched call being observed. Before is the snapshot to diff against. Only limits the
    /// diff to one shared item name. Finish replaces the default reporting. The upgrade fields are
    /// filled only by the crafting patch.
    /// </summary>
    private sealed class Context
    {
        internal string? Action = null;
        internal string? Source;
        internal string? Origin;
        internal string? Detail;
        internal Vector3? At;
        internal bool Silent;
        internal Dictionary<Key, Entry>? Before;
        internal string? Only;
        internal Context? Previous;
        internal Action<Context, List<Change>>? Finish;
        internal ItemDrop.ItemData? Upgrade;
        internal string? UpgradeTracking;
        internal string? Station;
        internal string? Recipe;
        internal string? Resource;
        internal int UpgradeQuality;
        internal int Expected;
        internal bool Upgrader;
    }

    /// <summary>
    /// Prefers the drop prefab name and falls back to the shared display name when the item has no
    /// prefab.
    /// </summary>
    private static string Name(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

    /// <summary>
    /// Items that are equipable and cannot stack count as unique and get a tracking id.
    /// </summary>
    internal static bool Unique(ItemDrop.ItemData item)
        => item.m_shared.m_maxStackSize <= 1 && item.IsEquipable();

    /// <summary>
    /// Keeps only x and z, rounded to whole units. (12.4, 30, -40.6) gives "12,-41".
    /// </summary>
    internal static string Position(Vector3 at) => $"{at.x:0},{at.z:0}";

    /// <summary>
    /// Returns the local player only when the channel is active, the given inventory is exactly
    /// that player's, and the player is not loading. Otherwise it returns null, and callers use
    /// that to skip tracking.
    /// </summary>
    private static Player? Local(Inventory? inventory)
    {
        var player = Player.m_localPlayer;
        return player != null && ItemActivityChannel.Active && ReferenceEquals(player.GetInventory(), inventory) && !Loading(player) ? player : null;
    }

    /// <summary>
    /// Totals stack counts per key. With only set, it keeps items whose shared name matches, which
    /// is a different name from the one stored in the key.
    /// </summary>
    private static Dictionary<Key, Entry> Snapshot(Inventory inventory, string? only = null)
    {
        var result = new Dictionary<Key, Entry>();
        foreach (var item in inventory.GetAllItems())
        {
            if (only != null && item.m_shared.m_name != only) continue;
            object? identity = null;
            // An untracked unique item is keyed by its object reference. Two identical untracked
            // swords therefore stay separate entries.
            if (Unique(item)) identity = item.m_customData.TryGetValue(TrackingKey, out var tracking) ? tracking : item;
            var key = new Key { Item = Name(item), Quality = item.m_quality, Identity = identity };
            if (result.TryGetValue(key, out var entry)) entry.Count += item.m_stack;
            else result.Add(key, new Entry { Count = item.m_stack, Item = item });
        }
        return result;
    }

    /// <summary>
    /// Reports keys that changed or vanished. With before {Wood:10} and after {Wood:7, Stone:2},
    /// the result is Wood -3 and Stone +2. A key with equal counts gives nothing.
    /// </summary>
    private static List<Change> Diff(Dictionary<Key, Entry> before, Dictionary<Key, Entry> after)
    {
        var result = new List<Change>();
        foreach (var current in after)
        {
            var delta = current.Value.Count - (before.TryGetValue(current.Key, out var previous) ? previous.Count : 0);
            if (delta != 0) result.Add(new Change { Key = current.Key, Item = current.Value.Item, Delta = delta });
        }
        foreach (var previous in before)
            if (!after.ContainsKey(previous.Key) && previous.Value.Count != 0)
                result.Add(new Change { Key = previous.Key, Item = previous.Value.Item, Delta = -previous.Value.Count });
        return result;
    }

    /// <summary>
    /// Gives a unique item its existing tracking id, or makes a new 32-hex-digit one and stores it
    /// on the item. begins is true only when a new id was made. Non-unique items get null.
    /// </summary>
    private static string? Track(ItemDrop.ItemData item, out bool begins)
    {
        begins = false;
        if (!Unique(item)) return null;
        if (item.m_customData.TryGetValue(TrackingKey, out var id)) return id;
        item.m_customData[TrackingKey] = id = Guid.NewGuid().ToString("N");
        begins = true;
        return id;
    }

    /// <summary>
    /// For a loss, the id comes from the key, which yields null for items keyed by object
    /// reference. For a gain, Track assigns an id. Passing fresh hides the begin flag, so crafted
    /// items are not reported as newly begun.
    /// </summary>
    private static void Emit(string action, Change change, string? source, string? origin, string? detail, Vector3? at, bool fresh = false)
    {
        string? id;
        var begins = false;
        if (change.Delta < 0) id = change.Key.Identity as string;
        else
        {
            id = Track(change.Item, out begins);
            begins &= !fresh;
        }
        ItemActivityChannel.Record(action, change.Key.Item, Math.Abs(change.Delta), change.Key.Quality, id, begins, source, origin, detail, at);
    }

    /// <summary>
    /// Returns null and pushes nothing when there is no active local player inventory. Otherwise it
    /// pushes a new context with a snapshot taken before the patched call runs.
    /// </summary>
    private static Context? Enter(string action, string? source = null, string? origin = null, Vector3? at = null, string? only = null)
    {
        var player = Player.m_localPlayer;
        if (Local(player?.GetInventory()) == null) return null;
        context = new Context { Action = action, Source = source, Origin = origin, At = at, Previous = context, Only = only, Before = Snapshot(player!.GetInventory(), only) };
        return context;
    }

    /// <summary>
    /// Pops the stack before diffing, so a fault while reporting cannot leave a stale context on
    /// top.
    /// </summary>
    private static void Exit(Context? leaving)
    {
        if (leaving == null) return;
        context = leaving.Previous;
        try
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var changes = Diff(leaving.Before!, Snapshot(player.GetInventory(), leaving.Only));
            // A silent context reports nothing, but its changes are still folded into the parent
            // below.
            if (!leaving.Silent)
            {
                // By default only gains are reported. A "deposit" context also reports losses as
                // deposits and turns its gains into withdrawals.
                if (leaving.Finish != null) leaving.Finish(leaving, changes);
                else foreach (var change in changes)
                    if (change.Delta > 0 || leaving.Action == "deposit")
                        Emit(change.Delta > 0 && leaving.Action == "deposit" ? "withdraw" : leaving.Action!, change, leaving.Source, leaving.Origin, leaving.Detail, leaving.At);
            }
            // Adds this context's diff into the parent's Before snapshot. If the parent had Wood
            // 10 and this child gained 3, the parent's Before becomes 13, and the parent sees no
            // change from this child.
            var parentBefore = leaving.Previous?.Before ?? (implicitDepth > 0 ? implicitBefore : null);
            if (parentBefore != null)
                foreach (var change in Diff(leaving.Before!, Snapshot(player.GetInventory(), leaving.Only)))
                    if (parentBefore.TryGetValue(change.Key, out var entry)) entry.Count += change.Delta;
                    else parentBefore.Add(change.Key, new Entry { Count = change.Delta, Item = change.Item });
        }
        catch (Exception fault) { ItemActivityChannel.Error(fault); }
    }

    /// <summary>
    /// Builds text such as "storage &lt;prefab&gt; &lt;uid&gt; at 12,-41". A grave shows its
    /// owner's name. A player-built piece is "storage", and anything else is "treasure".
    /// </summary>
    internal static string Describe(Container container)
    {
        if (!container) return "closed chest";
        var owner = container.m_rootObjectOverride ? container.m_rootObjectOverride.gameObject : container.gameObject;
        var tomb = container.GetComponent<TombStone>();
        var piece = owner.GetComponent<Piece>() ?? container.GetComponent<Piece>();
        var kind = tomb ? "grave of " + tomb.GetOwnerName() : piece != null && piece.IsPlacedByPlayer() ? "storage" : "treasure";
        var zdo = owner.GetComponent<ZNetView>()?.GetZDO();
        return kind + " " + Utils.GetPrefabName(owner) + " " + (zdo != null ? zdo.m_uid.ToString() : "unsaved") + " at " + Position(owner.transform.position);
    }

    /// <summary>
    /// Gives an id to every unique item the player carries that has none yet, and records each as
    /// begun with source "carried".
    /// </summary>
    internal static void BeginSession(Player player)
    {
        var inventory = player.GetInventory();
        foreach (var item in inventory.GetAllItems().Where(item => Unique(item) && !item.m_customData.ContainsKey(TrackingKey)))
        {
            var id = Track(item, out _);
            ItemActivityChannel.Record("begin", Name(item), item.m_stack, item.m_quality, id, true, "carried");
        }
    }

    /// <summary>
    /// Awake can run again for the same inventory, and ConditionalWeakTable.Add throws on an
    /// existing key, so the entry is removed first.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
    private static void ContainerCreated(Container __instance)
    {
        var inventory = __instance.GetInventory();
        if (inventory != null) Containers.Remove(inventory);
        if (inventory != null) Containers.Add(inventory, __instance);
    }

    /// <summary>
    /// A plain craft reports each gained stack with its bonus over the expected amount. Expecting 2
    /// and getting 3 gives "bonus 1". An upgrade or refine is summarised as one record under the
    /// upgraded item's id.
    /// </summary>
    private static void FinishCrafting(Context craft, List<Change> changes)
    {
        if (craft.Upgrade == null)
        {
            foreach (var change in changes.Where(change => change.Delta > 0))
                Emit("craft", change, craft.Station, null, $"recipe {craft.Recipe}; {craft.Expected} expected; bonus {Math.Max(0, change.Delta - craft.Expected)}", null, true);
            return;
        }
        var item = Name(craft.Upgrade);
        // The result is the first gain whose name matches the upgraded item. If there is no such
        // gain, the item is treated as destroyed.
        var result = changes.Where(change => change.Delta > 0 && change.Key.Item == item).Select(change => (Change?)change).FirstOrDefault();
        // Copies the tracking id onto the resulting item when it has none, so the upgraded item
        // keeps the same id.
        if (result.HasValue && !result.Value.Item.m_customData.ContainsKey(TrackingKey)) result.Value.Item.m_customData[TrackingKey] = craft.UpgradeTracking!;
        var quality = result.HasValue ? result.Value.Key.Quality : (int?)null;
        // Refining gives "destroyed" when no result is found, "succeeded" when quality rose and
        // "reduced" otherwise. Q2 becoming Q3 gives "Q2 to Q3; succeeded". A normal upgrade is
        // always "upgraded".
        var action = craft.Upgrader ? (quality == null ? "destroyed" : quality > craft.UpgradeQuality ? "succeeded" : "reduced") : "upgraded";
        // Counts as consumed only losses of the station's upgrader resource. Gains of other items
        // are listed as returned.
        var consumed = string.Join(", ", changes.Where(change => change.Delta < 0 && change.Key.Item == craft.Resource).Select(change => $"{change.Key.Item} x{-change.Delta}"));
        var returned = string.Join(", ", changes.Where(change => change.Delta > 0 && change.Key.Item != item).Select(change => $"{change.Key.Item} x{change.Delta}"));
        if (craft.Upgrader && consumed.Length == 0) consumed = "none recorded";
        var detail = $"Q{craft.UpgradeQuality} to {(quality == null ? "destroyed" : "Q" + quality)}; {action}" + (craft.Upgrader ? "; consumed " + consumed : "") + (returned.Length > 0 ? "; returned " + returned : "");
        ItemActivityChannel.Record(craft.Action!, item, 1, quality ?? 0, craft.UpgradeTracking, false, craft.Station, null, detail, null);
    }

    [HarmonyPatch]
    private static class InventoryChange
    {
        /// <summary>
        /// Patches every non-abstract overload of these Inventory methods that is declared on
        /// Inventory itself.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            typeof(Inventory).GetMethods(AccessTools.all)
                .Where(method => method.DeclaringType == typeof(Inventory) && !method.IsAbstract
                    && method.Name is "AddItem" or "RemoveItem" or "RemoveOneItem" or "RemoveAll");
        private static void Prefix(Inventory __instance, out bool __state) => Begin(Local(__instance), out __state);
        private static Exception? Finalizer(bool __state, Exception? __exception) => End(__state, __exception);
        /// <summary>
        /// Does nothing inside an explicit context, because that context reports the changes. A
        /// nested call only raises the depth. The outermost call snapshots the inventory. state
        /// tells End whether this call raised the depth.
        /// </summary>
        internal static void Begin(Player? player, out bool state)
        {
            state = false;
            if (context != null || !ItemActivityChannel.Enabled) return;
            if (implicitDepth > 0) { implicitDepth++; state = true; return; }
            if (player == null) return;
            implicitBefore = Snapshot(player.GetInventory());
            implicitDepth = 1;
            state = true;
        }
        internal static Exception? End(bool state, Exception? exception)
        {
            // Only the call that brings the depth back to zero reports. Inner calls just decrement
            // it.
            if (!state || --implicitDepth > 0) return exception;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null || implicitBefore == null) return exception;
                var changes = Diff(implicitBefore, Snapshot(player.GetInventory()));
                if (changes.Count == 0) return exception;
                var inventoryGui = InventoryGui.instance;
                // With a container open, gains count as withdrawals, or "grave" for a tombstone,
                // and losses count as deposits. Without one, only gains are reported, as
                // "unknown".
                var container = inventoryGui && inventoryGui.IsContainerOpen() ? GameFields.CurrentContainer(inventoryGui) : null;
                var source = container ? Describe(container) : null;
                foreach (var change in changes)
                    if (container)
                        Emit(change.Delta > 0 ? (container.GetComponent<TombStone>() ? "grave" : "withdraw") : "deposit", change, source, null, null, container.transform.position);
                    else if (change.Delta > 0)
                        Emit("unknown", change, null, null, null, null);
            }
            catch (Exception fault) { ItemActivityChannel.Error(fault); }
            finally { implicitBefore = null; }
            // Returns the original exception, if any, so the game's behaviour is unchanged.
            return exception;
        }
    }

    [HarmonyPatch]
    private static class InventoryTransfer
    {
        /// <summary>
        /// Limited to overloads whose first parameter is the source Inventory, which the prefix
        /// binds as fromInventory.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            typeof(Inventory).GetMethods(AccessTools.all)
                .Where(method => method.DeclaringType == typeof(Inventory)
                    && method.Name is "MoveItemToThis" or "MoveAll" or "StackAll"
                    && method.GetParameters().FirstOrDefault()?.ParameterType == typeof(Inventory));
        private static void Prefix(Inventory __instance, Inventory fromInventory, out bool __state) =>
            InventoryChange.Begin(Local(__instance) ?? Local(fromInventory), out __state);
        private static Exception? Finalizer(bool __state, Exception? __exception) => InventoryChange.End(__state, __exception);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    private static class Pickups
    {
        /// <summary>
        /// Tracks only the local player picking up a networked ItemDrop. The diff is limited to
        /// that item's shared name, so other inventory changes during the pickup are ignored.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject go, out Context? __state)
        {
            __state = null;
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !go) return;
            var drop = go.GetComponent<ItemDrop>();
            var zdo = drop ? DropView(drop)?.GetZDO() : null;
            if (zdo == null) return;
            // The origin stamped on the drop becomes the pickup's origin. A drop without one reads
            // "unknown".
            __state = Enter("pickup", "ground", zdo.GetString(OriginKey, "unknown"), go.transform.position, drop.m_itemData.m_shared.m_name);
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class Crafting
    {
        /// <summary>
        /// Chooses the action from the state: no upgrade item means a craft, an upgrade at an
        /// upgrader station means a refine, and anything else is an upgrade. Crafting by hand
        /// reports its source as "hands".
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out Context? __state)
        {
            __state = null;
            var recipe = CraftRecipe(__instance);
            if (recipe == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
            var station = player.GetCurrentCraftingStation();
            var upgrade = CraftUpgrade(__instance);
            var refine = station && station.m_upgrader;
            __state = Enter(upgrade == null ? "craft" : refine ? "refine" : "upgrade", station ? Utils.GetPrefabName(station.gameObject) : "hands");
            if (__state == null) return;
            __state.Recipe = recipe.name;
            __state.Upgrader = refine;
            __state.Station = __state.Source;
            // When multi-crafting, the expected amount is scaled. A recipe amount of 5 with a
            // multi-craft amount of 3 expects 15.
            __state.Expected = recipe.m_amount * (MultiCrafting(__instance) ? __instance.m_multiCraftAmount : 1);
            __state.Resource = recipe.m_resources.FirstOrDefault(requirement => requirement.m_upgraderResource)?.m_resItem?.gameObject.name;
            if (upgrade != null)
            {
                __state.Upgrade = upgrade;
                __state.UpgradeQuality = upgrade.m_quality;
                // Track may add a tracking id to the upgrade item and change its snapshot key, so
                // Before is taken again afterwards. Otherwise the diff would show the same item as
                // lost and gained.
                __state.UpgradeTracking = Track(upgrade, out var begins);
                if (begins) ItemActivityChannel.Record("begin", Name(upgrade), 1, upgrade.m_quality, __state.UpgradeTracking, true, "carried");
                __state.Before = Snapshot(player.GetInventory());
            }
            __state.Finish = FinishCrafting;
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    private static class Purchases
    {
        private static void Prefix(StoreGui __instance, out Context? __state)
        {
            var trader = StoreTrader(__instance);
            __state = Enter("purchase", "trader " + (trader ? Utils.GetPrefabName(trader.gameObject) : "unknown"));
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch(typeof(EpicLoot.Adventure.MerchantPanel), "BuyItem")]
    private static class MerchantPurchases
    {
        private static void Prefix(out Context? __state) => __state = Enter("purchase", "EpicLoot merchant");
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch(typeof(EpicLoot.Adventure.Feature.BountiesAdventureFeature), "ClaimBountyReward")]
    private static class Bounties
    {
        private static void Prefix(EpicLoot.Adventure.BountyInfo bountyInfo, out Context? __state)
        {
            // Only a bounty in the Complete state opens a context. The detail line carries the
            // bounty id.
            __state = bountyInfo != null && bountyInfo.State == EpicLoot.Adventure.BountyState.Complete ? Enter("bounty", "bounty " + bountyInfo.TargetName) : null;
            if (__state != null) __state.Detail = "bounty " + bountyInfo!.ID;
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch]
    internal static class ChestResponses
    {
        private static MethodInfo? getRequest;
        /// <summary>
        /// Returning false skips the patch when the chest plugin with this id is not loaded. A
        /// missing GetPackage method throws instead of leaving the patch half working.
        /// </summary>
        private static bool Prepare()
        {
            if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out var plugin)) return false;
            var assembly = plugin.Instance.GetType().Assembly;
            var handler = assembly.GetType("MultiUserChest.PackageHandler", true);
            var request = assembly.GetType("MultiUserChest.IRequest", true);
            getRequest = AccessTools.Method(handler, "GetPackage", new[] { typeof(int) }, new[] { request }) ?? throw new MissingMethodException("MultiUserChest.PackageHandler", "GetPackage");
            return true;
        }
        private static IEnumerable<MethodBase> TargetMethods()
        {
            PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out var plugin);
            var assembly = plugin.Instance.GetType().Assembly;
            var handler = assembly.GetType("MultiUserChest.InventoryHandler", true);
            foreach (var name in new[] { "RPC_RequestItemRemoveResponse", "RPC_RequestItemAddResponse" })
                yield return handler.GetMethods(AccessTools.all).Single(method => method.Name == name && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(Inventory));
        }
        /// <summary>
        /// __1 is the patched method's second argument, the response. The stored request tells
        /// which chest inventory is involved: the target for an add, the source for a remove.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod, object __1, out Context? __state)
        {
            __state = null;
            try
            {
                if (!ItemActivityChannel.Active) return;
                var response = Traverse.Create(__1);
                var success = response.Property<bool>("Success").Value;
                var isAdd = __originalMethod.Name.Contains("Add");
                var request = getRequest!.Invoke(null, new object[] { response.Property<int>("SourceID").Value });
                var inventory = request == null ? null : Traverse.Create(request).Property<Inventory>(isAdd ? "TargetInventory" : "SourceInventory").Value;
                Container? container = null;
                if (inventory != null) Containers.TryGetValue(inventory, out container);
                var dragged = success && isAdd && request != null ? Traverse.Create(request).Field<ItemDrop.ItemData>("dragItem").Value : null;
                var deposited = dragged != null ? response.Property<int>("Amount").Value : 0;
                // Builds the dragged item's key the same way Snapshot does, except that an
                // untracked unique item gets a null Identity.
                var key = dragged == null ? default : new Key { Item = Name(dragged), Quality = dragged.m_quality, Identity = Unique(dragged) && dragged.m_customData.TryGetValue(TrackingKey, out var id) ? id : null };
                // A failed response opens a silent "return" context. Its changes are absorbed and
                // not reported. When no container is known, Describe gives "closed chest".
                var action = success ? (container && container!.GetComponent<TombStone>() ? "grave" : "withdraw") : "return";
                __state = Enter(action, Describe(container!), null, container ? container!.transform.position : null);
                if (__state == null) return;
                __state.Silent = !success;
                // For a successful add, reports the accepted amount as a deposit of the dragged
                // item. It then reports only gains of a different item or quality, so the dragged
                // stack coming back is not counted as a withdrawal.
                if (dragged != null) __state.Finish = (deposit, changes) =>
                {
                    if (deposited > 0)
                        Emit("deposit", new Change { Key = key, Item = dragged, Delta = -deposited }, deposit.Source, null, null, deposit.At);
                    foreach (var change in changes.Where(change => change.Delta > 0 && (change.Key.Item != key.Item || change.Key.Quality != key.Quality)))
                        Emit(deposit.Action!, change, deposit.Source, null, null, deposit.At);
                };
            }
            catch (Exception fault) { ItemActivityChannel.Error(fault); }
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
    private static class TakeAll
    {
        /// <summary>
        /// Only a granted take-all opens a context. A tombstone is reported as "grave".
        /// </summary>
        private static void Prefix(Container __instance, bool granted, out Context? __state)
        {
            __state = granted ? Enter(__instance.GetComponent<TombStone>() ? "grave" : "withdraw", Describe(__instance), null, __instance.transform.position) : null;
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch]
    internal static class ChestRequests
    {
        private static bool Prepare() => PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out _);
        private static IEnumerable<MethodBase> TargetMethods()
        {
            PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out var plugin);
            var handler = plugin.Instance.GetType().Assembly.GetType("MultiUserChest.ContainerHandler", true);
            yield return AccessTools.Method(handler, "AddItemToChest");
            yield return AccessTools.Method(handler, "RemoveItemFromChest");
        }
        /// <summary>
        /// Swallows the inventory changes made when a chest request is sent, so implicit tracking
        /// does not report them. The matching response patch reports the outcome.
        /// </summary>
        private static void Prefix(out Context? __state)
        {
            __state = Enter("request");
            if (__state != null) __state.Silent = true;
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch]
    internal static class Restocking
    {
        private static bool Prepare() => PluginIds.TryGet("goldenrevolver.quick_stack_store", out _);
        private static IEnumerable<MethodBase> TargetMethods()
        {
            PluginIds.TryGet("goldenrevolver.quick_stack_store", out var plugin);
            var assembly = plugin.Instance.GetType().Assembly;
            yield return AccessTools.Method(assembly.GetType("QuickStackStore.RestockModule", true), "DoRestock");
            yield return AccessTools.Method(assembly.GetType("QuickStackStore.QuickStackModule", true), "DoQuickStack");
        }
        private static void Prefix(MethodBase __originalMethod, out Context? __state)
        {
            // Restocking is a withdrawal. Quick stacking is a deposit, so its losses are reported
            // as deposits and any gains as withdrawals.
            __state = __originalMethod.Name == "DoRestock" ? Enter("withdraw", "restock from nearby storage") : Enter("deposit", "quick stack to nearby storage");
        }
        private static Exception? Finalizer(Context? __state, Exception? __exception) { Exit(__state); return __exception; }
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemComponent), "SetMagicItem")]
    private static class MagicChanges
    {
        /// <summary>
        /// Keeps the previous magic value so the postfix can tell whether the item really changed.
        /// </summary>
        private static void Prefix(EpicLoot.MagicItemComponent __instance, out string? __state) => __state = __instance.Value;
        private static void Postfix(EpicLoot.MagicItemComponent __instance, string? __state)
        {
            var item = __instance.Item;
            // Skips changes made during crafting, upgrading or refining, since those contexts
            // report them. Also skips items that are not in the local player's inventory.
            if (item == null || __instance.Value == __state || context?.Action is "craft" or "upgrade" or "refine") return;
            var player = Player.m_localPlayer;
            if (Local(player?.GetInventory()) == null || !player!.GetInventory().ContainsItem(item)) return;
            try
            {
                var magic = __instance.MagicItem;
                // Lists the rarity, each effect with its value to at most two decimals (2.0
                // becomes "2"), and then socket effects or "empty".
                var detail = magic == null ? "not magic" : $"{magic.Rarity}: " + string.Join(", ", magic.Effects.Select(effect => $"{effect.EffectType} {effect.EffectValue:0.##}"))
                    + (magic.Sockets.Count > 0 ? "; sockets " + string.Join(", ", magic.Sockets.Select(socket => socket?.Effect?.EffectType ?? "empty")) : "");
                var id = Track(item, out var begins);
                ItemActivityChannel.Record("enchant", Name(item), item.m_stack, item.m_quality, id, begins, "EpicLoot", null, detail, null);
            }
            catch (Exception fault) { ItemActivityChannel.Error(fault); }
        }
    }

    [HarmonyPatch]
    internal static class SpreadLoot
    {
        private static bool Prepare() => PluginIds.TryGet("MidnightsFX.StarLevelSystem", out _);
        private static MethodBase TargetMethod()
        {
            PluginIds.TryGet("MidnightsFX.StarLevelSystem", out var plugin);
            return AccessTools.Method(plugin.Instance.GetType().Assembly.GetType("StarLevelSystem.modules.Loot.LootPerformanceChanges", true), "DropItemsAsync") ?? throw new MissingMethodException("StarLevelSystem.modules.Loot.LootPerformanceChanges", "DropItemsAsync");
        }
        /// <summary>
        /// Wraps the returned coroutine only when a source is known at creation time. A source
        /// captured inside another carried coroutine is passed on.
        /// </summary>
        private static void Postfix(ref System.Collections.IEnumerator __result)
        {
            if (origin) __result = Carry(__result, Origins.Describe(origin!));
            else if (carriedOrigin != null) __result = Carry(__result, carriedOrigin);
        }
        /// <summary>
        /// Each step runs later, after Origins' finalizer has reset origin. So before every
        /// MoveNext the carried text is set and origin is cleared, and both are restored
        /// afterwards, even if the step throws.
        /// </summary>
        private static System.Collections.IEnumerator Carry(System.Collections.IEnumerator spawning, string described)
        {
            while (true)
            {
                var previous = origin;
                var carried = carriedOrigin;
                origin = null;
                carriedOrigin = described;
                bool more;
                try { more = spawning.MoveNext(); }
                finally { origin = previous; carriedOrigin = carried; }
                if (!more) yield break;
                yield return spawning.Current;
            }
        }
    }

    [HarmonyPatch]
    private static class Origins
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            new[] { AccessTools.Method(typeof(CharacterDrop), "OnDeath"), AccessTools.Method(typeof(Ragdoll), "SpawnLoot"),
                AccessTools.Method(typeof(Pickable), "RPC_Pick"), AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed"),
                AccessTools.Method(typeof(MineRock), "RPC_Hit"), AccessTools.Method(typeof(MineRock5), "RPC_Damage"),
                AccessTools.Method(typeof(TreeBase), "RPC_Damage"), AccessTools.Method(typeof(TreeLog), "RPC_Damage"),
                AccessTools.Method(typeof(Beehive), "RPC_Extract"), AccessTools.Method(typeof(Smelter), "Spawn"), AccessTools.Method(typeof(CookingStation), "RPC_RemoveDoneItem"),
                AccessTools.Method(typeof(Fermenter), "RPC_Tap"), AccessTools.Method(typeof(SapCollector), "RPC_Extract"), AccessTools.Method(typeof(LootSpawner), "UpdateSpawner"),
                AccessTools.Method(typeof(Humanoid), "DropItem"), AccessTools.Method(typeof(Container), "DropAllItems", Type.EmptyTypes) };
        /// <summary>
        /// Saves the enclosing source and makes this component current, so drops spawned during the
        /// call are stamped with it. The finalizer restores the outer source, which lets nested
        /// calls work.
        /// </summary>
        private static void Prefix(Component __instance, out Component? __state)
        {
            __state = origin;
            if (ItemActivityChannel.Enabled) origin = __instance;
        }
        private static Exception? Finalizer(Component? __state, Exception? __exception) { origin = __state; return __exception; }
        internal static string Describe(Component source)
        {
            var at = " at " + Position(source.transform.position);
            switch (source)
            {
                // Stars are level minus one, so a level 3 creature reads "2*". A CharacterDrop
                // without a Character falls through to "resource".
                case CharacterDrop drop when drop.GetComponent<Character>() is { } character: return $"creature {Utils.GetPrefabName(character.gameObject)} {character.GetLevel() - 1}*{at}";
                case Ragdoll ragdoll:
                    var zdo = ragdoll.GetComponent<ZNetView>()?.GetZDO();
                    // Prefers the name stored in the ragdoll's network data and falls back to the
                    // prefab name with "_ragdoll" removed. The level is left out when it reads 0.
                    var named = zdo?.GetString("characterName", "") ?? "";
                    if (named.Length == 0) named = Utils.GetPrefabName(ragdoll.gameObject).Replace("_ragdoll", "");
                    var level = zdo?.GetInt("level") ?? 0;
                    return "creature " + named + (level > 0 ? $" {level - 1}*" : "") + at;
                // Placed before the default case so players and other humanoids read as "dropped
                // by", with a player's name used when there is one.
                case Humanoid human: return "dropped by " + ((human as Player)?.GetPlayerName() ?? Utils.GetPrefabName(human.gameObject)) + at;
                case Pickable: return "harvest " + Utils.GetPrefabName(source.gameObject) + at;
                case Beehive or Smelter or CookingStation or Fermenter or SapCollector: return "production " + Utils.GetPrefabName(source.gameObject) + at;
                case Container chest: return "spilled from " + ItemActivity.Describe(chest);
                case LootSpawner: return "spawned loot " + Utils.GetPrefabName(source.gameObject) + at;
                default: return "resource " + Utils.GetPrefabName(source.gameObject) + at;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    private static class LooseMerges
    {
        /// <summary>
        /// Runs before other prefixes, so the origin is recorded and the mixed flag reset before
        /// anything merges.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ItemDrop __instance, out string? __state)
        {
            var zdo = DropView(__instance)?.GetZDO();
            __state = zdo?.GetString(OriginKey, null);
            merging = __instance;
            mergedOrigin = __state;
            mixed = false;
        }
        private static Exception? Finalizer(ItemDrop __instance, Exception? __exception)
        {
            var zdo = __instance ? DropView(__instance)?.GetZDO() : null;
            // Only the owner writes "mixed", and only when a pile with a different origin was
            // absorbed.
            if (zdo != null && mixed && DropView(__instance).IsOwner()) zdo.Set(OriginKey, "mixed");
            merging = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake"), HarmonyPostfix]
    private static void Stamp(ItemDrop __instance)
    {
        // Stamps only new drops created while a source is current, only when this client owns
        // them, and never over an existing origin. The text goes through Clip with a limit of 160.
        if (!origin && carriedOrigin == null) return;
        var zdo = DropView(__instance) is { } view && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        if (zdo != null && zdo.GetString(OriginKey, null) == null) zdo.Set(OriginKey, ItemActivityRules.Clip(origin ? Origins.Describe(origin!) : carriedOrigin!, 160));
    }

    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Destroy)), HarmonyPrefix]
    private static void MergedPile(ZNetView __instance)
    {
        // Runs only inside AutoStackItems. A destroyed pile with a different origin marks the
        // merge as mixed, and a missing origin on either side counts as "unknown".
        if (merging == null) return;
        var drop = __instance.GetComponent<ItemDrop>();
        if (drop && drop != merging && __instance.GetZDO()?.GetString(OriginKey, "unknown") != (mergedOrigin ?? "unknown")) mixed = true;
    }
}
