/*
 * Holds crafting and building materials for one pending action at a time, taking them out of the
 * local player's inventory into a Reservation whose JSON snapshot lives in the player's custom
 * data. When carried stock falls short, Advance asks one chest slot at a time through
 * ChestWithdrawal, and Receive takes each delivery and calls Advance again until the costs are
 * covered. The ready callback must then keep the payment through WaitForOutcome, PrepareExecution
 * or SpendForPlacement, or it is refunded. The Player.Update postfix resends withdrawals, runs
 * deferred checkpoint saves and puts refunded items back into the inventory; Restore rebuilds the
 * reservation after a load.
 */
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ConfirmedMaterials
{
    /// <summary>
    /// Calls Inventory's private Changed method, which Begin and the refund path run after editing
    /// the item list directly.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
        AccessTools.Method(typeof(Inventory), "Changed"));
    /// <summary>
    /// Key in Player.m_customData under which the serialized Saved state is stored; while it
    /// exists, Begin refuses to start another reservation.
    /// </summary>
    private const string StateKey = "valheim.epiclootprogressionfix.reserved-materials";
    /// <summary>
    /// The single live reservation; Refund, Commit, Receive and the save callbacks all act only
    /// while their reservation is still this one.
    /// </summary>
    private static Reservation? current;
    /// <summary>
    /// Player instance Restore last loaded for, so the snapshot is read once per player object
    /// rather than every frame.
    /// </summary>
    private static Player? loadedPlayer;
    /// <summary>
    /// Set during Game.Shutdown so late save callbacks, deliveries and ticks leave the final
    /// snapshot alone.
    /// </summary>
    private static bool leaving;
    /// <summary>
    /// Earliest time a withdrawal request may be resent, spaced 2 seconds apart.
    /// </summary>
    private static float nextRequest;


    /// <summary>
    /// A Quality below zero matches any quality; CarriedOnly costs refund on a shortage instead of
    /// pulling from chests; Unprotected costs must pass SalvageJunkProtection.CanUse.
    /// </summary>
    internal sealed class Cost { public string Prefab = ""; public int Amount; public bool CarriedOnly; public bool Unprotected; public int Quality = -1; }
    /// <summary>
    /// Serializable snapshot; Items holds each reserved stack encoded by SaveItem.
    /// </summary>
    internal sealed class Saved
    {
        public string Id = "";
        public long World;
        public List<Cost> Costs = [];
        public List<string> Items = [];
        public ChestWithdrawal.Withdrawal? Withdrawal;
        public int Requested;
        public bool Funded, AwaitingOutcome, Returning, PlacementSpent;
    }

    /// <summary>
    /// durable means the latest Write has been confirmed by a checkpoint save, and version counts
    /// Writes so an older save result can be recognized and ignored.
    /// </summary>
    internal sealed class Reservation(Player owner, Saved saved, List<ItemDrop.ItemData> held)
    {
        internal readonly Saved state = saved;
        internal readonly List<ItemDrop.ItemData> items = held;
        internal Player player = owner;
        internal Func<bool>? valid;
        internal Action<Reservation>? ready;
        internal Action? failed;
        internal bool durable, saving, retained;
        internal int version;
        internal float nextSave;
        internal Action? pending;
        internal string Id => state.Id;
        internal bool Funded => state.Funded;
        internal IReadOnlyList<ItemDrop.ItemData> Items => items;
        internal readonly HashSet<string> usedSources = [];

        /// <summary>
        /// Keeps the payment held across a reload or logout, since Restore and BeforeLogout refund
        /// only when AwaitingOutcome is false.
        /// </summary>
        internal void WaitForOutcome(Action saved)
        {
            if (!state.Funded || state.Withdrawal != null) throw new InvalidOperationException("The complete payment is not yet reserved.");
            if (!state.AwaitingOutcome)
            {
                state.AwaitingOutcome = true;
                Write(this);
            }
            Save(this, saved);
        }
        /// <summary>
        /// Setting retained stops Advance from refunding once ready returns.
        /// </summary>
        internal void PrepareExecution(Action saved)
        {
            if (!state.Funded || state.Withdrawal != null) throw new InvalidOperationException("The action's complete payment is not reserved.");
            retained = true;
            Save(this, saved);
        }
        /// <summary>
        /// A snapshot with PlacementSpent set and not returning is discarded by Restore, so after a
        /// reload the materials count as used.
        /// </summary>
        internal void SpendForPlacement(Action saved)
        {
            if (!state.Funded || state.Withdrawal != null) throw new InvalidOperationException("Construction is not completely funded.");
            if (!state.PlacementSpent) { state.PlacementSpent = true; Write(this); }
            retained = true;
            Save(this, saved);
        }
        /// <summary>
        /// Requires a confirmed snapshot; afterwards the held items are simply dropped, which is
        /// how the materials are consumed.
        /// </summary>
        internal void Commit()
        {
            if (!state.Funded || state.Withdrawal != null || !durable) throw new InvalidOperationException("Cannot spend a payment before its complete snapshot is confirmed.");
            player.m_customData.Remove(StateKey);
            items.Clear();
            current = null;
        }
        internal void Refund()
        {
            // Only the first Refund runs the failed callback; later calls just rewrite the state.
            if (current != this) return; // Already spent or given back: nothing is held to return.
            bool first = !state.Returning;
            state.Returning = true;
            state.AwaitingOutcome = state.PlacementSpent = false;
            ready = null;
            // Cancels any in-flight chest request; the held items are given back later by Tick,
            // not here.
            if (state.Withdrawal != null) state.Withdrawal.Cancelled = true;
            Write(this);
            if (first) { var callback = failed; failed = null; callback?.Invoke(); }
        }
    }

    internal static void Initialize() => ChestWithdrawal.Delivered += Receive;

    internal static Reservation? Find(string id)
    {
        Restore(Player.m_localPlayer);
        return current?.Id == id ? current : null;
    }

    /// <summary>
    /// Returns false when there is no live player, the player is dead, or a reservation or stored
    /// snapshot already exists. Advance runs before returning, so ready or failed may be invoked
    /// before Begin returns true.
    /// </summary>
    internal static bool Begin(IEnumerable<Cost> costs, Func<bool> valid, Action<Reservation> ready,
        Action? failed = null)
    {
        var player = Player.m_localPlayer;
        Restore(player);
        if (!player || player.IsDead() || current != null || player.m_customData.ContainsKey(StateKey))
            return false;

        // Drops non-positive amounts, merges duplicates by summing, and puts exact-quality costs
        // before any-quality ones so a specific quality claims its stacks first; for Wood q2 x3
        // and Wood any x5, the q2 line is taken first.
        var normalized = costs.Where(cost => cost.Amount > 0)
            .GroupBy(cost => (cost.Prefab, cost.Quality, cost.CarriedOnly, cost.Unprotected))
            .Select(group => new Cost
            {
                Prefab = group.Key.Prefab,
                Quality = group.Key.Quality,
                CarriedOnly = group.Key.CarriedOnly,
                Unprotected = group.Key.Unprotected,
                Amount = group.Sum(cost => cost.Amount)
            }).OrderBy(cost => cost.Quality < 0 ? 1 : 0).ToList();
        // The world id lets Restore leave a snapshot untouched when the character is loaded in
        // another world.
        var state = new Saved { Id = Guid.NewGuid().ToString("N"), World = ZNet.instance.GetWorldUID(), Costs = normalized };
        current = new Reservation(player, state, []) { valid = valid, ready = ready, failed = failed };
        var operation = current;

        var inventory = player.GetInventory();
        var income = CoinIncome.Begin(inventory, null);
        foreach (var cost in normalized)
        {
            // Takes from stacks in inventory order: needing 10 from stacks of 6 and 8 moves all 6,
            // removing that stack, then 4 more, leaving 4.
            int remaining = cost.Amount;
            foreach (var stack in inventory.GetAllItems().ToArray())
            {
                if (remaining == 0) break;
                if (Matches(stack, cost) && (!cost.Unprotected || SalvageJunkProtection.CanUse(inventory, stack, null, cost.Quality, true)))
                {
                    int used = Math.Min(remaining, stack.m_stack);
                    // The reservation keeps a clone holding only the taken amount, while the
                    // original stack is reduced in place.
                    var moved = stack.Clone(); moved.m_stack = used;
                    operation.items.Add(moved);
                    stack.m_stack -= used; remaining -= used;
                    if (stack.m_stack == 0) inventory.GetAllItems().Remove(stack);
                }
            }
        }
        // The snapshot is written before the inventory change is announced, so the removed items
        // are recorded in custom data.
        Write(operation);
        try
        {
            Changed(inventory, false, false);
        }
        finally
        {
            CoinIncome.End(income);
        }
        Advance(operation);
        return true;
    }

    private static bool Matches(ItemDrop.ItemData item, Cost cost)
        => item.m_dropPrefab?.name == cost.Prefab &&
           (cost.Quality < 0 || item.m_quality == cost.Quality) && item.m_worldLevel >= Game.m_worldLevel;

    /// <summary>
    /// Encodes one item by placing a clone at (0,0) in a temporary 1x1 inventory and
    /// base64-encoding that inventory's saved package; LoadItem reverses this.
    /// </summary>
    internal static string SaveItem(ItemDrop.ItemData item)
    {
        var holder = new Inventory("Reserved material", null, 1, 1);
        var stored = item.Clone();
        stored.m_gridPos = Vector2i.zero;
        holder.GetAllItems().Add(stored);
        var package = new ZPackage();
        holder.Save(package);
        return Convert.ToBase64String(package.GetArray());
    }

    /// <summary>
    /// Identifies a chest slot by the container's ZDO id and grid position, so one reservation
    /// never requests the same slot twice.
    /// </summary>
    internal static string SourceKey(Container container, ItemDrop.ItemData item)
    {
        var id = GameFields.ContainerView.Invoke(container).GetZDO().m_uid;
        return id.ToString() + ":" + item.m_gridPos;
    }

    internal static ItemDrop.ItemData LoadItem(string saved)
    {
        var holder = new Inventory("Reserved material", null, 1, 1);
        holder.Load(new ZPackage(Convert.FromBase64String(saved)));
        return holder.GetItemAt(0, 0);
    }

    /// <summary>
    /// Each Write clears durable and bumps version, so a checkpoint started earlier cannot mark the
    /// newer state as saved.
    /// </summary>
    private static void Write(Reservation operation)
    {
        operation.state.Items = operation.items.Select(SaveItem).ToList();
        operation.player.m_customData[StateKey] = JsonConvert.SerializeObject(operation.state);
        operation.durable = false;
        operation.version++;
    }

    /// <summary>
    /// While a save is running or within 2 seconds of the last, the action is stored as pending,
    /// replacing any earlier one, and Tick retries it. The action runs only if the save succeeds
    /// and no Write, logout or new reservation happened meanwhile.
    /// </summary>
    private static void Save(Reservation operation, Action? saved = null)
    {
        if (operation.saving || Time.realtimeSinceStartup < operation.nextSave)
        {
            if (saved != null) operation.pending = saved;
            return;
        }
        operation.saving = true;
        int version = operation.version;
        operation.nextSave = Time.realtimeSinceStartup + 2f;
        CharacterCheckpoints.SaveBeforeAction(success =>
        {
            operation.saving = false;
            if (current != operation || leaving || version != operation.version) return;
            operation.durable = success;
            if (success) saved?.Invoke();
        });
    }

    private static void Restore(Player? player)
    {
        // Runs once per local Player instance and clears current first, so a new character never
        // sees the previous one's reservation.
        if (!player || player != Player.m_localPlayer || loadedPlayer == player)
            return;
        loadedPlayer = player; current = null; leaving = false;
        if (!player.m_customData.TryGetValue(StateKey, out var serialized)) return;
        var saved = JsonConvert.DeserializeObject<Saved>(serialized);
        if (saved.World != ZNet.instance.GetWorldUID())
            return; // Kept in the save for the correct world rather than consumed by another save.

        if (saved.PlacementSpent && !saved.Returning)
        {
            player.m_customData.Remove(StateKey);
            return;
        }
        // Loaded from the save, so the snapshot already counts as durable.
        current = new Reservation(player, saved, saved.Items.Select(LoadItem).ToList()) { durable = true };
        // Anything not waiting on an outcome is refunded after a load; a stored withdrawal is
        // cancelled and the items go back through Tick.
        if (!saved.AwaitingOutcome) current.Refund();
    }

    private static void Advance(Reservation operation)
    {
        // Only one chest request is in flight at a time; Receive calls Advance again when it
        // resolves.
        if (operation.state.Returning || operation.state.AwaitingOutcome || operation.state.Withdrawal != null) return;
        if (operation.player.IsDead() || operation.valid is null || !operation.valid())
        {
            operation.Refund();
            return;
        }

        // Shares held stacks across costs through a per-item remaining count; with a held 6 Wood
        // and costs of 4 and 5 Wood, the first takes 4, the second gets 2 and records a shortage
        // of 3.
        var remaining = operation.items.Select(item => item.m_stack).ToArray();
        var shortages = new List<(Cost Cost, int Amount)>();
        foreach (var cost in operation.state.Costs)
        {
            int needed = cost.Amount;
            for (int index = 0; index < operation.items.Count && needed > 0; index++)
            {
                if (!Matches(operation.items[index], cost)) continue;
                int used = Math.Min(needed, remaining[index]);
                needed -= used;
                remaining[index] -= used;
            }
            if (needed > 0) shortages.Add((cost, needed));
        }

        foreach (var shortage in shortages)
        {
            if (shortage.Cost.CarriedOnly)
            {
                operation.Refund();
                operation.player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            var source = BuildMaterialPull.PaymentSources(operation.player, shortage.Cost.Prefab, shortage.Cost.Quality)
                .FirstOrDefault(candidate => !operation.usedSources.Contains(SourceKey(candidate.Container, candidate.Item)) && (!shortage.Cost.Unprotected || SalvageJunkProtection.CanUse(candidate.Container.GetInventory(), candidate.Item, null, shortage.Cost.Quality, true)));
            if (!source.Container)
            {
                operation.Refund();
                operation.player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            // One request can cover several shortage lines that the source item matches, capped by
            // what the source holds.
            int request = Math.Min(shortages.Where(value => Matches(source.Item, value.Cost)).Sum(value => value.Amount), source.Amount);
            operation.usedSources.Add(SourceKey(source.Container, source.Item));
            var package = new ZPackage();
            package.Write(0); package.Write(source.Item.m_gridPos); package.Write(Vector2i.zero); package.Write(request); package.Write(false);
            var withdrawal = ChestWithdrawal.Create(GameFields.ContainerView.Invoke(source.Container)!.GetZDO().m_uid, source.Item, package);
            withdrawal.Payment = true; withdrawal.Quality = shortage.Cost.Quality;
            operation.state.Withdrawal = withdrawal;
            operation.state.Requested = request;
            Write(operation);
            nextRequest = Time.realtimeSinceStartup + 2f;
            // The withdrawal is written and checkpointed before it is sent, so a reload finds the
            // pending request and cancels it by refunding.
            Save(operation, () => ChestWithdrawal.Send(withdrawal));
            return;
        }

        // Fully funded: callbacks are taken out first so neither can run twice.
        operation.state.Funded = true;
        Write(operation);
        var callback = operation.ready;
        var rejected = operation.failed;
        operation.ready = null;
        operation.failed = null;
        try
        {
            callback?.Invoke(operation);
        }
        finally
        {
            // When ready neither waits for an outcome nor retains the payment, or when it throws,
            // the materials are refunded and failed is called here, since Refund no longer has it.
            if (current == operation && !operation.state.AwaitingOutcome && !operation.retained)
            {
                operation.Refund();
                rejected?.Invoke();
            }
        }
    }

    /// <summary>
    /// Ignores any delivery that is not the current request or arrives for another player or during
    /// logout.
    /// </summary>
    private static void Receive(string id, object response)
    {
        var operation = current;
        if (operation is null || operation.state.Withdrawal?.Id != id || leaving ||
            operation.player != Player.m_localPlayer)
            return;

        var received = ChestWithdrawal.ReceivedItem(response);
        var expected = LoadItem(operation.state.Withdrawal.Expected);
        if (received != null)
        {
            if (received.m_stack > operation.state.Requested) throw new InvalidOperationException("A chest returned more materials than requested.");
            // The delivered item is kept even if wrong, so the refund returns it with the rest.
            operation.items.Add(received);
        }
        operation.state.Withdrawal = null;
        operation.pending = null;
        // A missing or different item refunds the whole reservation.
        if (received == null || !ChestWithdrawal.SameItem(expected, received)) operation.Refund();
        Write(operation);
        if (!operation.state.Returning) Advance(operation);
    }

    [SuppressMessage("Style", "IDE0051:Remove unused private members",
        Justification = "Dispatched by Harmony.")]
    [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
    private static void Tick(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        Restore(__instance);
        var operation = current;
        if (operation is null || leaving) return;
        // A reservation still being funded is refunded as soon as the player dies or the validity
        // check fails.
        if (!operation.state.Returning && !operation.state.AwaitingOutcome &&
            (__instance.IsDead() || operation.valid is null || !operation.valid()))
            operation.Refund();

        if (operation.state.Withdrawal != null)
        {
            if (Time.realtimeSinceStartup >= nextRequest)
            {
                nextRequest = Time.realtimeSinceStartup + 2f;
                // A request whose snapshot is not yet confirmed is checkpointed first and sent
                // only once the save succeeds.
                if (!operation.durable) Save(operation, () => ChestWithdrawal.Send(operation.state.Withdrawal!));
                else ChestWithdrawal.Send(operation.state.Withdrawal);
            }
            return;
        }

        if (operation.state.Returning)
        {
            // Returns are held until the player is alive and not waiting to respawn.
            if (__instance.IsDead() || Game.instance.WaitingForRespawn()) return;
            var inventory = __instance.GetInventory();
            bool changed = false;
            using var income = CoinIncome.Enter("refund", false);
            var incomeTracking = CoinIncome.Begin(inventory, null);
            foreach (var item in operation.items.ToArray())
            {
                // Tops up matching stacks first: 30 returned onto a stack of 45 with maximum 50
                // adds 5 and leaves 25 for a free slot.
                foreach (var stack in inventory.GetAllItems().Where(stack => ChestWithdrawal.SameItem(stack, item)))
                {
                    int amount = Math.Min(item.m_stack, Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack));
                    stack.m_stack += amount;
                    item.m_stack -= amount;
                    changed |= amount > 0;
                }
                if (item.m_stack > 0)
                {
                    // Free slots are searched only within the visible rows when that count is
                    // available, skipping slots reserved by RecallRecovery and
                    // ChestHotbarTransfer.
                    int rows = EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
                    Vector2i? free = null;
                    for (int y = 0; y < rows && free == null; y++)
                        for (int x = 0; x < inventory.GetWidth(); x++)
                        {
                            var position = new Vector2i(x, y);
                            if (inventory.GetItemAt(x, y) == null &&
                                !RecallRecovery.Reserves(inventory, position) &&
                                !ChestHotbarTransfer.Reserves(inventory, position))
                            { free = position; break; }
                        }
                    // With no free slot the item stays in the reservation and is tried again next
                    // frame.
                    if (!free.HasValue) continue;
                    item.m_gridPos = free.Value;
                    inventory.GetAllItems().Add(item);
                    changed = true;
                }
                operation.items.Remove(item);
            }
            // Once everything is returned, the snapshot and the reservation are cleared; otherwise
            // the remainder is written.
            if (operation.items.Count == 0)
            {
                __instance.m_customData.Remove(StateKey); current = null;
            }
            else Write(operation);
            try
            {
                if (changed) Changed(inventory, false, false);
            }
            finally
            {
                CoinIncome.End(incomeTracking);
                if (changed || !operation.durable) Save(operation);
            }
            return;
        }
        // Runs a save action deferred by Save once the in-flight save has finished and the
        // 2-second gap has passed.
        if (operation.pending != null && !operation.saving && Time.realtimeSinceStartup >= operation.nextSave)
        {
            var pending = operation.pending;
            operation.pending = null;
            Save(operation, pending);
        }
        if (!operation.state.Funded) Advance(operation);
    }

    /// <summary>
    /// On shutdown, refunds anything not waiting on an outcome and writes the final snapshot into
    /// custom data; leaving then blocks further changes.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Shutdown"), HarmonyPrefix]
    private static void BeforeLogout()
    {
        if (current is null) return;
        if (!current.state.AwaitingOutcome) current.Refund();
        leaving = true;
        Write(current);
    }
}
