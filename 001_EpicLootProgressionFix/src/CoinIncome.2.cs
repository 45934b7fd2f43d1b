/*
 * Tracks changes to the local player's Coins and GoldBountyToken and sorts each change into
 * income, refund, spend, transfer or shortfall records. Every currency stack also carries, in its
 * custom data, a count of units not yet credited. Harmony prefixes on inventory, store, bounty,
 * coin-purse, drop and stacking methods push a thread-static Scope that names the source, and the
 * matching finalizers pop it even when the patched method throws. Begin and End bracket each
 * inventory add or remove: Begin snapshots the currency stacks, and End compares them, moves the
 * pending counts and sends records to CoinIncomeChannel. Scope.Dispose settles loose drops made
 * inside the scope and reports rewards that were expected but not received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class CoinIncome
{
    /// <summary>
    /// Custom-data key whose value is the pending count, written as an invariant-culture integer
    /// string.
    /// </summary>
    internal const string PendingKey = "valheim.epiclootprogressionfix.coin-income.uncredited";
    /// <summary>
    /// Inventories now between Begin and End on this thread. A second Begin for the same inventory
    /// returns null, so nested add or remove calls are not counted twice.
    /// </summary>
    [ThreadStatic] private static HashSet<Inventory>? mutations;
    /// <summary>
    /// Innermost active Scope on this thread. Each Scope links to the one it replaced, and Dispose
    /// puts that one back.
    /// </summary>
    [ThreadStatic] private static Scope? scope;
    /// <summary>
    /// Innermost AutoStackItems call on this thread. MergedPile adds the pending counts of absorbed
    /// piles to it.
    /// </summary>
    [ThreadStatic] private static StackScope? stacking;
    /// <summary>
    /// Field and method accessors for private game members, resolved once by reflection.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> Loading = AccessTools.FieldRefAccess<Player, bool>("m_isLoading");
    private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> View = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
    /// <summary>
    /// Weak-keyed map from a container's inventory to its Container, filled in Container.Awake.
    /// StoredCurrencyLoad uses it to decide whether a loading inventory belongs to a tombstone or a
    /// player-built piece.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Container> Containers = new();

    /// <summary>
    /// Requires both the config switch and a live ZNet instance (Unity object truthiness).
    /// </summary>
    internal static bool Enabled => Plugin.CoinIncomeEnabled.Value && ZNet.instance;
    internal static bool IsCurrency(ItemDrop.ItemData? item) => item?.m_dropPrefab != null && CoinIncomeRules.Currency(item.m_dropPrefab.name);
    internal static int Count(Inventory inventory, string currency) => inventory.GetAllItems().Where(item => IsCurrency(item) && item.m_dropPrefab.name == currency).Sum(item => item.m_stack);
    internal static int Pending(ItemDrop.ItemData item) => CoinIncomeRules.Pending(item.m_stack, item.m_pickedUp, item.m_customData.TryGetValue(PendingKey, out var text) ? text : null);

    internal static bool SetPending(ItemDrop.ItemData item, int amount)
    {
        // Clamps the amount to 0..stack before comparing. With a stack of 40, an amount of 55
        // stores "40" and an amount of -3 stores "0".
        var text = Math.Max(0, Math.Min(item.m_stack, amount)).ToString(CultureInfo.InvariantCulture);
        // Returns false when the text is unchanged, so End calls Changed only when some tag
        // actually moved.
        if (item.m_customData.TryGetValue(PendingKey, out var previous) && previous == text) return false;
        item.m_customData[PendingKey] = text;
        return true;
    }

    /// <summary>
    /// True only for the local player's own inventory, and never while that player is loading.
    /// </summary>
    private static bool Local(Inventory inventory) =>
        CoinIncomeChannel.Active && Player.m_localPlayer.GetInventory() == inventory && !Loading(Player.m_localPlayer);

    /// <summary>
    /// Copies stack and pending as plain numbers, because the patched method changes the ItemData
    /// objects in place. End looks these copies up by item reference.
    /// </summary>
    internal static List<Quantity> Snapshot(Inventory inventory) =>
        inventory.GetAllItems().Where(IsCurrency).Select(item => new Quantity { Item = item, Stack = item.m_stack, Pending = Pending(item) }).ToList();

    internal static Mutation? Begin(Inventory inventory, ItemDrop.ItemData? incoming)
    {
        // Non-currency incoming items are not tracked at all. Removals pass null and are always
        // tracked.
        if (!Enabled || incoming != null && !IsCurrency(incoming)) return null;
        mutations ??= new HashSet<Inventory>();
        // The inventory is already being tracked on this thread, so the inner call is left to the
        // outer one.
        if (!mutations.Add(inventory)) return null;
        try
        {
            // While a legacy-storage scope is active, an incoming stack with no tag is given zero
            // pending instead of the value Pending would compute.
            return new Mutation
            {
                Inventory = inventory,
                Before = Snapshot(inventory),
                Incoming = incoming,
                IncomingPending = incoming == null ? 0 : scope?.LegacyStorage == true && !incoming.m_customData.ContainsKey(PendingKey) ? 0 : Pending(incoming),
                Currency = incoming?.m_dropPrefab.name,
                Cheated = incoming?.m_cheated == true
            };
        }
        catch (Exception error) { mutations.Remove(inventory); CoinIncomeChannel.Error(error); return null; }
    }

    /// <summary>
    /// Runs after the patched add or remove, whether it succeeded or threw. Its finally always
    /// removes the inventory from mutations, so a failure cannot block later Begin calls.
    /// </summary>
    internal static void End(Mutation? change)
    {
        if (change == null) return;
        try
        {
            var stacks = change.Inventory.GetAllItems().Where(IsCurrency).ToList();
            var old = change.Before.ToDictionary(item => item.Item);
            // Growth of the incoming currency's stacks, capped by the pending count the incoming
            // item brought. For example, 30 coins carrying 20 pending that grow an existing
            // 50-coin stack to 80 give an increase of min(30, 20) = 20.
            var increase = Math.Min(change.Currency == null ? 0 : stacks.Where(item => item.m_dropPrefab.name == change.Currency).Sum(item => Math.Max(0, item.m_stack - (old.TryGetValue(item, out var value) ? value.Stack : 0))), change.IncomingPending);
            var budget = increase;
            var local = Local(change.Inventory);
            var trusted = scope?.Income == true;
            var refund = scope?.Source == "refund";
            var changed = false;

            // The budget goes to growing stacks of the incoming currency in list order. Removed
            // units first come off a stack's old pending before anything accepted is added.
            foreach (var stack in stacks)
            {
                var oldStack = old.TryGetValue(stack, out var previous) ? previous.Stack : 0;
                var oldPending = previous?.Pending ?? 0;
                var added = Math.Max(0, stack.m_stack - oldStack);
                var removed = Math.Max(0, oldStack - stack.m_stack);
                var accepted = stack.m_dropPrefab.name == change.Currency ? Math.Min(budget, added) : 0;
                budget -= accepted;
                var pending = Math.Max(0, oldPending - removed) + accepted;
                // In the local inventory the accepted units are dropped from the tag again,
                // because the gain is recorded below in this same call.
                if (local && added > 0) pending -= accepted;
                changed |= SetPending(stack, pending);
            }
            // If the incoming item did not become a stack of its own, it keeps what it brought
            // minus what was absorbed. For example, 20 pending with an increase of 15 leaves 5.
            if (change.Incoming != null && !stacks.Contains(change.Incoming)) SetPending(change.Incoming, Math.Max(0, change.IncomingPending - increase));
            // Marks the inventory changed only when some tag was rewritten.
            if (changed) Changed(change.Inventory, false, false);
            // Other inventories only get their tags updated; records are made only for the local
            // player.
            if (!local) return;

            // Net change per currency against the snapshot. Losses are recorded as spend, or as
            // transfer-out under a transfer scope, unless the scope suppresses debits.
            foreach (var currency in new[] { "Coins", "GoldBountyToken" })
            {
                var before = change.Before.Where(item => item.Item.m_dropPrefab.name == currency).Sum(item => item.Stack);
                var gain = Count(change.Inventory, currency) - before;
                if (gain > 0)
                {
                    // The first matching case wins: admin-spawned items, then a refund scope, then
                    // an income scope, then the split into loot and transfer.
                    if (change.Cheated) Record(currency, gain, "unclassified", "admin item");
                    else if (refund) Record(currency, gain, "refund", "refund");
                    else if (trusted) Record(currency, gain, "income", scope!.Source);
                    else
                    {
                        // Only the pending units absorbed count as loot. In the 30-coin example
                        // the gain of 30 becomes 20 income from loot and 10 transfer-in.
                        var loot = currency == change.Currency ? Math.Min(increase, gain) : 0;
                        Record(currency, loot, "income", "loot");
                        Record(currency, gain - loot, "transfer-in", "transfer");
                    }
                }
                else if (gain < 0 && scope?.SuppressDebits != true) Record(currency, -gain, scope?.Source == "transfer" ? "transfer-out" : "spend", scope?.Source ?? "spend");
            }
        }
        catch (Exception error) { CoinIncomeChannel.Error(error); }
        finally { mutations!.Remove(change.Inventory); }
    }

    private static void Record(string currency, int amount, string kind, string source)
    {
        // Zero and negative amounts are dropped, which also covers shortfalls that were fully met.
        if (amount <= 0) return;
        // Income and refund totals are kept per currency on the current scope, so Dispose can
        // compare them with Expected.
        if (scope != null && (kind == "income" || kind == "refund")) scope.Received[currency] = (scope.Received.TryGetValue(currency, out var old) ? old : 0) + amount;
        CoinIncomeChannel.Record(currency, amount, kind, source, scope?.Reference);
    }

    /// <summary>
    /// Returns null when tracking is off. Otherwise it pushes a new scope that links to the current
    /// one; the caller must Dispose it to pop it.
    /// </summary>
    internal static Scope? Enter(string source, bool income, string? reference = null) => Enabled ? scope = new Scope { Source = source, Income = income, Reference = reference, Previous = scope } : null;

    [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
    private static void ContainerCreated(Container __instance)
    {
        var inventory = __instance.GetInventory();
        if (inventory != null) Containers.Add(inventory, __instance);
    }

    /// <summary>
    /// Currency drops spawned while a scope is active are collected, so Dispose can set their tags.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Awake"), HarmonyPostfix]
    private static void Created(ItemDrop __instance) { if (Enabled && scope != null && IsCurrency(__instance.m_itemData)) scope.Drops.Add(__instance); }

    [HarmonyPatch(typeof(Player), "Load"), HarmonyPostfix]
    private static void CharacterLoaded(Player __instance)
    {
        // A freshly loaded character starts with zero pending on every currency stack.
        if (Enabled) foreach (var stack in __instance.GetInventory().GetAllItems().Where(IsCurrency)) SetPending(stack, 0);
    }

    [HarmonyPatch(typeof(ZNetView), "Destroy"), HarmonyPrefix]
    private static void MergedPile(ZNetView __instance)
    {
        // Runs only inside LooseStacking. A destroyed pile of the same currency prefab as the
        // target, other than the target itself, hands its pending count to the target.
        if (stacking == null) return;
        var drop = __instance.GetComponent<ItemDrop>();
        if (drop && drop != stacking.Target && IsCurrency(drop.m_itemData) && drop.m_itemData.m_dropPrefab == stacking.Target.m_itemData.m_dropPrefab)
            stacking.Pending += Pending(drop.m_itemData);
    }

    /// <summary>
    /// Value copy of one currency stack taken at Begin.
    /// </summary>
    internal sealed class Quantity
    {
        internal ItemDrop.ItemData Item = null!;
        internal int Stack;
        internal int Pending;
    }
    /// <summary>
    /// State carried from Begin to End for one inventory call.
    /// </summary>
    internal sealed class Mutation
    {
        internal Inventory Inventory = null!;
        internal List<Quantity> Before = null!;
        internal ItemDrop.ItemData? Incoming;
        internal int IncomingPending;
        internal string? Currency;
        internal bool Cheated;
    }
    internal sealed class Scope : IDisposable
    {
        internal string Source = null!;
        internal string? Reference;
        internal bool Income;
        /// <summary>
        /// Set by Transfers, which records the outgoing side itself from its own counts.
        /// </summary>
        internal bool SuppressDebits;
        internal bool LegacyStorage;
        /// <summary>
        /// Pending count to give drops created in a non-income, non-refund scope, set by Dropping.
        /// </summary>
        internal int? DroppedFresh;
        internal List<ItemDrop> Drops = new();
        /// <summary>
        /// Amount per currency the scope should deliver as income or refund. Any part not received
        /// is recorded as a shortfall.
        /// </summary>
        internal Dictionary<string, int> Expected = new();
        internal Dictionary<string, int> Received = new();
        internal Scope? Previous;

        /// <summary>
        /// Settles drops first, then shortfalls, and always restores the previous scope, even if a
        /// step throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Skips drops that were destroyed or whose network view is gone.
                foreach (var drop in Drops.Where(item => item && IsCurrency(item.m_itemData) && View(item) != null && View(item).IsValid()))
                {
                    if (Income || Source == "refund")
                    {
                        // Income and refund drops are credited at once, so they carry no pending
                        // count.
                        SetPending(drop.m_itemData, 0);
                        if (CoinIncomeChannel.Active) Record(drop.m_itemData.m_dropPrefab.name, drop.m_itemData.m_stack, Income ? "income" : "refund", Source);
                    }
                    else if (DroppedFresh != null) SetPending(drop.m_itemData, DroppedFresh.Value);
                    // Writes the item data, including the tag just set, back to the drop's ZDO.
                    ItemDrop.SaveToZDO(drop.m_itemData, View(drop).GetZDO());
                }
                foreach (var expected in Expected)
                {
                    // For example, an expected 100 with 60 received records a shortfall of 40.
                    var missing = expected.Value - (Received.TryGetValue(expected.Key, out var value) ? value : 0);
                    Record(expected.Key, missing, "shortfall", "undelivered " + Source);
                }
            }
            catch (Exception error) { CoinIncomeChannel.Error(error); }
            finally { scope = Previous; }
        }
    }

    [HarmonyPatch]
    private static class StoredCurrencyLoad
    {
        /// <summary>
        /// Patches every Inventory method named Load, whatever its overload.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(method => method.Name == "Load");

        private static void Prefix(Inventory __instance, out Scope? __state)
        {
            __state = null;
            if (!Enabled || !Containers.TryGetValue(__instance, out var container) || !container) return;
            var placed = container.GetComponent<Piece>();
            if (!placed && container.m_rootObjectOverride) placed = container.m_rootObjectOverride.GetComponent<Piece>();
            // Only tombstones and player-placed pieces open a legacy-storage scope; other
            // containers load untracked.
            if (!container.GetComponent<TombStone>() && placed?.IsPlacedByPlayer() != true) return;
            __state = Enter("opening storage", false);
            __state!.LegacyStorage = true;
        }

        /// <summary>
        /// The Harmony finalizer returns the original exception so it is rethrown, after the scope
        /// has been disposed.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class CurrencyAddition
    {
        /// <summary>
        /// AddItem overloads that take an existing ItemData first.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all)
            .Where(method => method.Name == "AddItem" && method.GetParameters().Length != 0 && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));

        private static void Prefix(Inventory __instance, ItemDrop.ItemData __0, out Mutation? __state) => __state = Begin(__instance, __0);

        private static Exception? Finalizer(Exception? __exception, Mutation? __state)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class CurrencyRemoval
    {
        /// <summary>
        /// Removals are tracked with no incoming item, so End only reduces pending counts and
        /// records debits.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all)
            .Where(method => method.Name == "RemoveItem" || method.Name == "RemoveOneItem" || method.Name == "RemoveAll");

        private static void Prefix(Inventory __instance, out Mutation? __state) => __state = Begin(__instance, null);

        private static Exception? Finalizer(Exception? __exception, Mutation? __state)
        {
            End(__state);
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class DirectCurrencyCreation
    {
        /// <summary>
        /// Public AddItem overloads that create an item from a name or a prefab.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all)
            .Where(method => method.Name == "AddItem" && method.IsPublic && method.GetParameters().Length != 0
                && (method.GetParameters()[0].ParameterType == typeof(string) || method.GetParameters()[0].ParameterType == typeof(UnityEngine.GameObject)));

        /// <summary>
        /// Counts created currency as income from "other" only when no outer scope already names a
        /// source.
        /// </summary>
        private static void Prefix(out Scope? __state) => __state = scope == null ? Enter("other", true) : null;

        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    private static class Sales
    {
        private static void Prefix(out Scope? __state) => __state = Enter("sale", true);

        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    private static class Purchases
    {
        private static void Prefix(out Scope? __state) => __state = Enter("purchase", false);

        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EpicLoot.Adventure.Feature.BountiesAdventureFeature), "ClaimBountyReward")]
    private static class Bounties
    {
        private static void Prefix(EpicLoot.Adventure.BountyInfo bountyInfo, out Scope? __state)
        {
            // Only a completed bounty opens a scope. The bounty ID is passed as the reference on
            // every record, and both coin and gold rewards are expected.
            __state = bountyInfo != null && bountyInfo.State == EpicLoot.Adventure.BountyState.Complete ? Enter("bounty", true, bountyInfo.ID) : null;
            if (__state != null) { __state.Expected["Coins"] = bountyInfo!.RewardCoins; __state.Expected["GoldBountyToken"] = bountyInfo.RewardGold; }
        }

        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class Refunds
    {
        /// <summary>
        /// CoinPurse is looked up by name in the assembly that defines Wager; GetType with true
        /// throws if it is absent.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.Wager).Assembly.GetType("EpicLoot.General.CoinPurse", true), "Refund")!;
        private static void Prefix(int amount, out Scope? __state)
        {
            // A refund scope makes End record gains as refunds, and Dispose reports any part of
            // the refund amount not received.
            __state = Enter("refund", false);
            if (__state != null) __state.Expected["Coins"] = amount;
        }
        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch]
    private static class CurrencySpending
    {
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.Wager).Assembly.GetType("EpicLoot.General.CoinPurse", true), "Spend")!;
        /// <summary>
        /// Spending opens its own "rune" scope only when no outer scope is active.
        /// </summary>
        private static void Prefix(out Scope? __state) => __state = scope == null ? Enter("rune", false) : null;
        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    /// <summary>
    /// State carried across a move between inventories: the source inventory and its currency
    /// totals before the move.
    /// </summary>
    internal sealed class Transfer
    {
        internal Inventory From = null!;
        internal Dictionary<string, int> Before = null!;
        internal Scope Scope = null!;
        internal bool RecordDebit;
    }

    [HarmonyPatch]
    private static class Transfers
    {
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all)
            .Where(method => method.Name == "MoveAll" || method.Name == "MoveItemToThis" || method.Name == "StackAll" || method.Name == "MoveInventoryToGrave");

        private static void Prefix(Inventory __0, out Transfer? __state)
        {
            // Read before Enter pushes the new scope. A move nested inside another transfer leaves
            // the debit to the outer one.
            var recordDebit = scope?.Source != "transfer";
            __state = !Enabled ? null : new Transfer
            {
                From = __0,
                Scope = Enter("transfer", false)!,
                RecordDebit = recordDebit,
                Before = new[] { "Coins", "GoldBountyToken" }.ToDictionary(currency => currency, currency => Count(__0, currency))
            };
            // The source's loss is recorded once, by the finalizer, instead of by End.
            if (__state != null) __state.Scope.SuppressDebits = true;
        }

        private static Exception? Finalizer(Exception? __exception, Transfer? __state)
        {
            if (__state == null) return __exception;
            try
            {
                // The debit is the before total minus the after total. If the source gained or
                // stayed the same, Record drops it.
                if (__state.RecordDebit && Local(__state.From))
                    foreach (var previous in __state.Before)
                        Record(previous.Key, previous.Value - Count(__state.From, previous.Key), "transfer-out", "transfer");
            }
            catch (Exception error) { CoinIncomeChannel.Error(error); }
            finally { __state.Scope?.Dispose(); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    private static class Dropping
    {
        private static void Prefix(ItemDrop.ItemData item, int amount, out Scope? __state)
        {
            __state = Enter("transfer", false);
            // The new pile gets at most the dropped amount of the item's pending count. For
            // example, a stack with 30 pending gives a 50-coin drop 30, and a 10-coin drop 10.
            if (__state != null && IsCurrency(item)) __state.DroppedFresh = Math.Min(Pending(item), Math.Max(0, amount));
        }

        private static Exception? Finalizer(Exception? __exception, Scope? __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    /// <summary>
    /// Merge target, the pending count it is accumulating, and the outer stacking call.
    /// </summary>
    internal sealed class StackScope
    {
        internal ItemDrop Target = null!;
        internal int Pending;
        internal StackScope? Previous;
    }

    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    private static class LooseStacking
    {
        private static void Prefix(ItemDrop __instance, out StackScope? __state)
        {
            __state = null;
            if (!Enabled || !IsCurrency(__instance.m_itemData)) return;
            try
            {
                // Starts from the target's own pending count and pushes this call as the active
                // stacking state.
                __state = new StackScope { Target = __instance, Pending = Pending(__instance.m_itemData), Previous = stacking };
                stacking = __state;
            }
            catch (Exception error) { CoinIncomeChannel.Error(error); }
        }

        private static Exception? Finalizer(Exception? __exception, StackScope? __state)
        {
            if (__state == null) return __exception;
            try
            {
                if (__state.Target && View(__state.Target) != null && View(__state.Target).IsValid())
                {
                    // Writes the summed count to the target, clamped to its new stack size. For
                    // example, a target with 10 pending that absorbs a pile with 25 pending ends
                    // with 35.
                    SetPending(__state.Target.m_itemData, __state.Pending);
                    ItemDrop.SaveToZDO(__state.Target.m_itemData, View(__state.Target).GetZDO());
                }
            }
            catch (Exception error) { CoinIncomeChannel.Error(error); }
            finally { stacking = __state.Previous; }
            return __exception;
        }
    }
}
