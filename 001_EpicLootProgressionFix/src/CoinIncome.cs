/*
 * Tracks every change to coin and gold bounty token stacks and turns each change into a ledger
 * entry. Harmony prefixes open a Scope that says why currency is moving, such as a sale, a bounty,
 * a refund, a transfer, storage or a purchase. Prefixes also open a Mutation that snapshots the
 * inventory; finalizers close both in reverse order, compare the stacks and record the difference
 * by kind. Each currency stack stores a count of units not yet credited in its custom data. That
 * count is split, merged and carried onto ground drops, so loot is counted once, when it reaches
 * the local player. Scopes, open mutations and stack merges are thread-static and are restored in
 * finally blocks.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections;
using UnityEngine.PlayerLoop;
using UnityEngine.Sprites;
using static ItemSets;
using static SkillManager;
using HarmonyLib;
using EpicLoot_UnityLib;
using static BepInEx.Configuration.ConfigDescription;
using UnityEngine.Serialization;
using Component = UnityEngine.Component;
using System.Globalization;
using UnityEngine.InputSystem;
using System.Reflection.Emit;
using Debug = UnityEngine.Debug;
using Unity.Jobs;
using Newtonsoft.Json.Converters;
using Random = System.Random;
using static EpicLootProgressionFix.CoinIncome;

namespace EpicLootProgressionFix {
    [HarmonyPatch] internal static class CoinIncome {
        /// <summary>
        /// Custom-data key on each currency item. It holds, as an invariant-culture integer, how
        /// many units of that stack are still uncredited.
        /// </summary>
        internal const string PendingKey = "valheim.epiclootprogressionfix.coin-income.uncredited";
        /// <summary>
        /// Inventories whose Begin/End pair is open on this thread. A nested add or remove on the
        /// same inventory gets no Mutation, so only the outermost call is measured.
        /// </summary>
        [ThreadStatic] static HashSet<Inventory> mutations;
        private static readonly AccessTools.FieldRef<Player, bool> Loading = AccessTools.FieldRefAccess<Player, bool>("m_isLoading");
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> View = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
        /// <summary>
        /// Invoked only after a pending mark has actually changed, so the inventory is flagged as
        /// changed; both flags are passed as false.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        /// <summary>
        /// Filled from Container.Awake so that an Inventory.Load can find the container that owns
        /// the inventory.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Container> Containers = new();
        internal sealed class Quantity { internal ItemDrop.ItemData Item; internal int Stack, Pending; }
        internal sealed class Mutation { internal Inventory Inventory; internal List<Quantity> Before; internal ItemDrop.ItemData Incoming; internal int IncomingPending; internal string Currency; internal bool Cheated; }
        /// <summary>
        /// Innermost active reason for currency movement. Each Scope links to the one it replaced
        /// and restores it on Dispose, so scopes must be disposed in the reverse order of Enter.
        /// </summary>
        [ThreadStatic] static Scope scope;
        internal static bool Enabled => CoinIncomeChannel.Enabled && ZNet.instance != null;
        internal static bool IsCurrency(ItemDrop.ItemData item) => item?.m_dropPrefab != null && CoinIncomeRules.Currency(item.m_dropPrefab.name);
        internal static int Count(Inventory inventory, string currency) => inventory.GetAllItems().Where(item => IsCurrency(item) && item.m_dropPrefab.name == currency).Sum(item => item.m_stack);
        /// <summary>
        /// A missing key is passed as null, leaving the rules to decide from stack size and the
        /// picked-up flag what an unmarked stack counts as.
        /// </summary>
        internal static int Pending(ItemDrop.ItemData item) => CoinIncomeRules.Pending(item.m_stack, item.m_pickedUp, item.m_customData.TryGetValue(PendingKey, out string value) ? value : null);
        internal static bool SetPending(ItemDrop.ItemData item, int amount) {
            // Clamped into 0..stack: with stack 10, an amount of 15 stores "10" and an amount of
            // -3 stores "0".
            string value = Math.Max(0, Math.Min(item.m_stack, amount)).ToString(CultureInfo.InvariantCulture);
            // Returns false when the stored text already matches, so End can skip firing Changed.
            if (item.m_customData.TryGetValue(PendingKey, out string old) && old == value) return false;
            item.m_customData[PendingKey] = value;
            return true;
        }
        static bool Local(Inventory inventory) => CoinIncomeChannel.Active && Player.m_localPlayer.GetInventory() == inventory && !Loading(Player.m_localPlayer);
        /// <summary>
        /// Taken before the call so End can tell how much each stack grew or was consumed.
        /// </summary>
        internal static List<Quantity> Snapshot(Inventory inventory) => inventory.GetAllItems().Where(IsCurrency).Select(item => new Quantity { Item = item, Stack = item.m_stack, Pending = Pending(item) }).ToList();
        /// <summary>
        /// Returns null, which makes End do nothing, when tracking is off, when the incoming item
        /// is not currency, or when this inventory is already inside a mutation. A null incoming
        /// item means a removal.
        /// </summary>
        internal static Mutation Begin(Inventory inventory, ItemDrop.ItemData incoming) {
            if (!Enabled || incoming != null && !IsCurrency(incoming)) return null;
            mutations ??= new();
            if (!mutations.Add(inventory)) return null;
            // Inside a storage scope, an incoming stack with no mark counts as 0 pending, so
            // stored coins are not credited again as loot. Any failure releases the inventory so
            // later mutations are not blocked.
            try { return new() { Inventory = inventory, Before = Snapshot(inventory), Incoming = incoming, IncomingPending = incoming == null ? 0 : scope?.Stored == true && !incoming.m_customData.ContainsKey(PendingKey) ? 0 : Pending(incoming), Currency = incoming?.m_dropPrefab.name, Cheated = incoming?.m_cheated == true }; }
            catch (Exception e) { mutations.Remove(inventory); CoinIncomeChannel.Error(e); return null; }
        }
        internal static void End(Mutation change) {
            if (change == null) return;
            try {
                List<ItemDrop.ItemData> coins = change.Inventory.GetAllItems().Where(IsCurrency).ToList();
                var old = change.Before.ToDictionary(item => item.Item);
                // Fresh units are the growth of the incoming currency's stacks, capped by the
                // pending count the incoming item carried. For example, stacks growing by 7 with 4
                // pending on the incoming item give fresh 4.
                int fresh = Math.Min(change.Currency == null ? 0 : coins.Where(item => item.m_dropPrefab.name == change.Currency).Sum(item => Math.Max(0, item.m_stack - (old.TryGetValue(item, out var quantity) ? quantity.Stack : 0))), change.IncomingPending);
                int remaining = fresh;
                bool local = Local(change.Inventory);
                bool income = scope?.Income == true;
                bool refund = scope?.Source == "refund";
                bool changed = false;
                // Fresh units are handed to growing stacks of the incoming currency in list order
                // until remaining reaches 0.
                foreach (var item in coins) {
                    int before = old.TryGetValue(item, out var quantity) ? quantity.Stack : 0;
                    int pending = quantity?.Pending ?? 0;
                    int gain = Math.Max(0, item.m_stack - before);
                    // A shrinking stack gives up its pending units first: a stack of 5 with 2
                    // pending that falls to 3 keeps 0 pending.
                    int consumed = Math.Max(0, before - item.m_stack);
                    int share = item.m_dropPrefab.name == change.Currency ? Math.Min(remaining, gain) : 0;
                    remaining -= share;
                    int value = Math.Max(0, pending - consumed) + share;
                    // In the local player's inventory the fresh share is recorded below as income
                    // instead of being stored, so it stays credited. In any other inventory it
                    // stays pending until the coins reach the player.
                    if (local && gain > 0) value -= share;
                    changed |= SetPending(item, value);
                }
                // An incoming item that merged away, or was only partly taken, keeps the pending
                // units that did not land: 4 pending with fresh 3 leaves 1.
                if (change.Incoming != null && !coins.Contains(change.Incoming)) SetPending(change.Incoming, Math.Max(0, change.IncomingPending - fresh));
                if (changed) Changed(change.Inventory, false, false);
                // Ledger entries are made only for the local player's own inventory, and not while
                // the character is loading.
                if (!local) return;
                foreach (var currency in new[] { "Coins", "GoldBountyToken" }) {
                    var previous = change.Before.Where(item => item.Item.m_dropPrefab.name == currency).Sum(item => item.Stack);
                    // Net change per currency is measured against the snapshot, so several stacks
                    // growing and shrinking in one call give a single entry.
                    int delta = Count(change.Inventory, currency) - previous;
                    // Losses are recorded as spend, or as transfer-out under a transfer scope.
                    // They are skipped when the scope suppresses debits, because the transfer
                    // patch then records the net loss itself.
                    if (delta > 0) {
                        if (change.Cheated) Record(currency, delta, "unclassified", "admin item");
                        else if (refund) Record(currency, delta, "refund", "refund");
                        else if (income) Record(currency, delta, "income", scope.Source);
                        else {
                            // With no income or refund scope, only the fresh part counts as loot
                            // and the rest is a transfer in. A delta of 7 with fresh 4 records 4
                            // loot and 3 transfer-in.
                            int share = currency == change.Currency ? Math.Min(fresh, delta) : 0;
                            Record(currency, share, "income", "loot");
                            Record(currency, delta - share, "transfer-in", "transfer");
                        }
                    } else if (delta < 0 && scope?.SuppressDebits != true) Record(currency, -delta, scope?.Source == "transfer" ? "transfer-out" : "spend", scope?.Source ?? "spend");
                }
            } catch (Exception e) { CoinIncomeChannel.Error(e); } finally { mutations.Remove(change.Inventory); }
        }
        /// <summary>
        /// Zero and negative amounts are dropped, so callers need no checks. Income and refunds are
        /// also added to the scope's Received so that Dispose can compare them with Expected.
        /// </summary>
        static void Record(string currency, int amount, string kind, string source) { if (amount <= 0) return; if (scope != null && (kind == "income" || kind == "refund")) scope.Received[currency] = (scope.Received.TryGetValue(currency, out int value) ? value : 0) + amount; CoinIncomeChannel.Record(currency, amount, kind, source, scope?.Reference); }
        /// <summary>
        /// Explains why currency moves while the scope is active. Income marks earnings, and Stored
        /// treats unmarked incoming stacks as credited. SuppressDebits hands losses to an outer
        /// recorder, and DroppedFresh sets the pending count on drops spawned inside the scope.
        /// </summary>
        internal sealed class Scope : IDisposable {
            internal string Source, Reference;
            internal bool Income, SuppressDebits, Stored;
            internal int? DroppedFresh;
            internal List<ItemDrop> Drops = new();
            internal Dictionary<string, int> Expected = new(), Received = new();
            internal Scope Previous;
            public void Dispose() {
                try {
                    // Only currency drops spawned during this scope that are still valid on the
                    // network are touched.
                    foreach (var item in Drops.Where(item => item && IsCurrency(item.m_itemData) && View(item) != null && View(item).IsValid())) {
                        // Reward coins spawned on the ground are credited at once and marked 0
                        // pending. Because this scope is still the current one, they also count
                        // toward Received.
                        if (Income || Source == "refund") { SetPending(item.m_itemData, 0); if (CoinIncomeChannel.Active) Record(item.m_itemData.m_dropPrefab.name, item.m_itemData.m_stack, Income ? "income" : "refund", Source); }
                        else if (DroppedFresh.HasValue) SetPending(item.m_itemData, DroppedFresh.Value);
                        // Saving to the drop's ZDO keeps the new mark for whoever picks the drop
                        // up.
                        ItemDrop.SaveToZDO(item.m_itemData, View(item).GetZDO(), -1);
                    }
                    // Shortfall is expected minus received for each currency. A bounty promising
                    // 100 coins that delivered 60 records 40, and a full delivery records nothing.
                    foreach (var item in Expected) { int got; Record(item.Key, item.Value - (Received.TryGetValue(item.Key, out got) ? got : 0), "shortfall", "undelivered " + Source); }
                }
                catch (Exception e) { CoinIncomeChannel.Error(e); } finally { scope = Previous; }
            }
        }
        /// <summary>
        /// Innermost AutoStackItems call in progress; null when no merge is running.
        /// </summary>
        [ThreadStatic] static StackScope stacking;
        internal sealed class StackScope { internal ItemDrop Target; internal int Pending; internal StackScope Previous; }
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        static void ContainerCreated(Container __instance) {
            Inventory inventory = __instance.GetInventory(); if (inventory != null) Containers.Add(inventory, __instance);
        }
        /// <summary>
        /// Currency drops created while a scope is open are collected so that Dispose can mark
        /// them.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Awake"), HarmonyPostfix] static void Created(ItemDrop __instance) { if (Enabled && scope != null && IsCurrency(__instance.m_itemData)) scope.Drops.Add(__instance); }
        /// <summary>
        /// After a character loads, all of its currency counts as credited.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load"), HarmonyPostfix]
        static void CharacterLoaded(Player __instance) { if (!Enabled) return; foreach (var item in __instance.GetInventory().GetAllItems().Where(IsCurrency)) SetPending(item, 0); }
        /// <summary>
        /// While a pile merges, a same-prefab currency drop that is being destroyed passes its
        /// pending count to the surviving target.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Destroy"), HarmonyPrefix]
        static void MergedPile(ZNetView __instance) { if (stacking == null) return; var item = __instance.GetComponent<ItemDrop>(); if (item && item != stacking.Target && IsCurrency(item.m_itemData) && item.m_itemData.m_dropPrefab == stacking.Target.m_itemData.m_dropPrefab) stacking.Pending += Pending(item.m_itemData); }
        [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
        static class LooseStacking {
            /// <summary>
            /// Runs ahead of other prefixes, so the target's own pending count is read before them.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(ItemDrop __instance, out StackScope __state) {
                __state = null;
                if (!Enabled || !IsCurrency(__instance.m_itemData)) return;
                try { __state = new StackScope { Target = __instance, Pending = Pending(__instance.m_itemData), Previous = stacking }; stacking = __state; }
                catch (Exception e) { CoinIncomeChannel.Error(e); }
            }
            static Exception Finalizer(Exception __exception, StackScope __state) { if (__state == null) return __exception;
                // The summed pending count is clamped to the merged stack and saved to the ZDO.
                // For example, 2 on the target plus 3 from an absorbed pile gives 5.
                try { if (__state.Target && View(__state.Target) != null && View(__state.Target).IsValid()) { SetPending(__state.Target.m_itemData, __state.Pending); ItemDrop.SaveToZDO(__state.Target.m_itemData, View(__state.Target).GetZDO(), -1); } }
                catch (Exception e) { CoinIncomeChannel.Error(e); } finally { stacking = __state.Previous; } return __exception; }
        }
        /// <summary>
        /// Pushes a new scope. It returns null when tracking is off, which every finalizer accepts
        /// through ?.Dispose.
        /// </summary>
        internal static Scope Enter(string source, bool income, string reference = null) { if (!Enabled) return null; Scope value = new Scope { Source = source, Income = income, Reference = reference, Previous = scope }; scope = value; return value; }
        [HarmonyPatch]
        static class StoredCurrencyLoad {
            static IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(method => method.Name == "Load");
            static void Prefix(Inventory __instance, out Scope __state) {
                __state = null; if (!Enabled || !Containers.TryGetValue(__instance, out var container) || !container) return;
                var piece = container.GetComponent<Piece>(); if (!piece && container.m_rootObjectOverride) piece = container.m_rootObjectOverride.GetComponent<Piece>();
                // Only tombstones and player-built containers count as storage; items in other
                // containers go through ordinary tracking.
                if (!container.GetComponent<TombStone>() && piece?.IsPlacedByPlayer() != true) return;
                // Stored makes unmarked stacks arriving during the load count as already credited.
                __state = Enter("opening storage", false); __state.Stored = true;
            }
            /// <summary>
            /// Disposes the scope even when Load throws, then returns the exception unchanged so it
            /// still propagates.
            /// </summary>
            static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; }
        }
        [HarmonyPatch]
        static class CurrencyAddition {
            /// <summary>
            /// Covers every AddItem overload that takes an existing item; its first argument is the
            /// incoming stack.
            /// </summary>
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(method => method.Name == "AddItem" && method.GetParameters().Length > 0 && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));
            static void Prefix(Inventory __instance, ItemDrop.ItemData __0, out Mutation __state) { __state = Begin(__instance, __0); }
            static Exception Finalizer(Exception __exception, Mutation __state) { End(__state); return __exception; }
        }
        [HarmonyPatch] static class CurrencyRemoval {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(method => method.Name == "RemoveItem" || method.Name == "RemoveOneItem" || method.Name == "RemoveAll");
            /// <summary>
            /// A removal passes no incoming item, so fresh is 0 and only pending reductions and
            /// debits follow.
            /// </summary>
            static void Prefix(Inventory __instance, out Mutation __state) { __state = Begin(__instance, null); }
            static Exception Finalizer(Exception __exception, Mutation __state) { End(__state); return __exception; }
        }
        [HarmonyPatch] static class DirectCurrencyCreation {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(method => method.Name == "AddItem" && method.IsPublic && method.GetParameters().Length > 0 && (method.GetParameters()[0].ParameterType == typeof(string) || method.GetParameters()[0].ParameterType == typeof(GameObject)));
            /// <summary>
            /// Items created from a name or prefab count as income labelled "other", but only when
            /// no outer scope already gives a reason.
            /// </summary>
            static void Prefix(out Scope __state) { __state = scope == null ? Enter("other", true) : null; }
            static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; }
        }
        [HarmonyPatch(typeof(StoreGui), "SellItem")] static class Sales { static void Prefix(out Scope __state) { __state = Enter("sale", true); } static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; } }
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")] static class Purchases { static void Prefix(out Scope __state) { __state = Enter("purchase", false); } static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; } }
        /// <summary>
        /// Only completed bounties open a scope. The promised coins and gold tokens become
        /// Expected, so any undelivered part is logged as a shortfall under the bounty ID.
        /// </summary>
        [HarmonyPatch(typeof(EpicLoot.Adventure.Feature.BountiesAdventureFeature), "ClaimBountyReward")]
        static class Bounties { static void Prefix(EpicLoot.Adventure.BountyInfo bountyInfo, out Scope __state) { __state = bountyInfo?.State == EpicLoot.Adventure.BountyState.Completed ? Enter("bounty", true, bountyInfo.ID) : null; if (__state != null) { __state.Expected["Coins"] = bountyInfo.RewardCoins; __state.Expected["GoldBountyToken"] = bountyInfo.RewardGold; } } static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; } }
        [HarmonyPatch] static class Refunds {
            /// <summary>
            /// The CoinPurse type is looked up in the assembly that holds Wager; passing true makes
            /// a missing type throw.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.Wager).Assembly.GetType("EpicLoot.General.CoinPurse", true), "Refund");
            /// <summary>
            /// A purse refund expects exactly its amount in coins.
            /// </summary>
            static void Prefix(int amount, out Scope __state) { __state = Enter("refund", false); if (__state != null) __state.Expected["Coins"] = amount; }
            static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; }
        }
        [HarmonyPatch(typeof(UpgradeTableUI), "Refund")] static class TableUpgradeRefunds { static void Prefix(out Scope __state) { __state = Enter("refund", false); } static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; } }
        /// <summary>
        /// Spending from the purse is labelled "rune" only when no outer scope already explains it.
        /// </summary>
        [HarmonyPatch] static class CurrencySpending { static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.Wager).Assembly.GetType("EpicLoot.General.CoinPurse", true), "Spend"); static void Prefix(out Scope __state) { __state = scope == null ? Enter("rune", false) : null; } static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; } }
        /// <summary>
        /// Holds the source inventory, its per-currency counts before the move, the transfer scope,
        /// and whether this call records the loss.
        /// </summary>
        internal sealed class Transfer { internal Inventory From; internal Dictionary<string, int> Before; internal Scope Scope; internal bool RecordDebit; }
        [HarmonyPatch] static class Transfers {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(method => method.Name == "MoveAll" || method.Name == "MoveItemToThis" || method.Name == "StackAll" || method.Name == "MoveInventoryToGrave");
            /// <summary>
            /// __0 is the first argument, which is the source inventory.
            /// </summary>
            static void Prefix(Inventory __0, out Transfer __state) {
                __state = null;
                // A transfer nested inside another transfer leaves the debit to the outer one, so
                // a move is not counted twice.
                bool recordDebit = scope?.Source != "transfer";
                if (Enabled) __state = new Transfer { From = __0, Scope = Enter("transfer", false), RecordDebit = recordDebit, Before = new[] { "Coins", "GoldBountyToken" }.ToDictionary(currency => currency, currency => Count(__0, currency)) };
                // Debits from individual removals are suppressed; the finalizer records the
                // source's net loss as one transfer-out instead.
                if (__state != null) __state.Scope.SuppressDebits = true;
            }
            static Exception Finalizer(Exception __exception, Transfer __state) {
                if (__state == null) return __exception;
                // Records the net drop in the local player's inventory: 50 coins before and 20
                // after give a transfer-out of 30. A gain gives a negative amount, which Record
                // ignores.
                try { if (__state.RecordDebit && Local(__state.From)) foreach (var item in __state.Before) Record(item.Key, item.Value - Count(__state.From, item.Key), "transfer-out", "transfer"); } catch (Exception e) { CoinIncomeChannel.Error(e); } finally { __state.Scope?.Dispose(); }
                return __exception;
            }
        }
        [HarmonyPatch] static class EnchantingTableStorage {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => new System.Reflection.MethodBase[] { AccessTools.Method(typeof(EpicLoot_UnityLib.EnchantingTableStash), "DepositAll"), AccessTools.Method(typeof(EpicLoot_UnityLib.EnchantingTableStash), "RPC_StashChangeResult"), AccessTools.Method(typeof(EpicLoot.CraftingV2.Piece_DropResources_Patch), "Postfix") };
            /// <summary>
            /// Stash deposits and dropped resources count as storage moves. Unmarked incoming
            /// stacks count as credited, and drops spawned here are marked 0 pending.
            /// </summary>
            static void Prefix(out Scope __state) { __state = Enter("transfer", false); if (__state == null) return; __state.Stored = true; __state.DroppedFresh = 0; }
            static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; }
        }
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        static class Dropping {
            /// <summary>
            /// The ground drop carries at most the dropped amount of uncredited units. A stack of
            /// 10 with 3 pending that drops 2 marks the drop with 2.
            /// </summary>
            static void Prefix(ItemDrop.ItemData item, int amount, out Scope __state) { __state = Enter("transfer", false); if (__state != null && IsCurrency(item)) __state.DroppedFresh = Math.Min(Pending(item), Math.Max(0, amount)); }
            static Exception Finalizer(Exception __exception, Scope __state) { __state?.Dispose(); return __exception; }
        }
    }
}
