/*
 * Defers enchanting-table material conversion until its material cost is reserved and confirmed,
 * then runs the native conversion with removals charged against that reservation. Gate rewrites
 * the panel Update so that Ready decides whether completion may continue, just before the
 * in-progress flag is cleared. For conversion panels, Ready builds a Work record and starts
 * ConfirmedMaterials.Begin, and it lets completion proceed only after the reservation signals
 * readiness. Run takes the place of the DoMainAction call and moves the Work from pending to
 * executing while the native action runs; inside that action, PaidCalls sends removals to Deduct
 * and gives to Give. Cancel and table Hide refund any pending reservation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ConfirmedConversion
{
    /// <summary>
    /// Reads the panel's private in-progress flag, which Valid requires while the work waits.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnchantingTableUIPanelBase, bool> InProgress =
        AccessTools.FieldRefAccess<EnchantingTableUIPanelBase, bool>("_inProgress");
    private static readonly AccessTools.FieldRef<ConvertUI, MaterialConversionType> Mode =
        AccessTools.FieldRefAccess<ConvertUI, MaterialConversionType>("_mode");
    /// <summary>
    /// Bound as a virtual call, so for a ConvertUI it reaches the patched override; Run invokes it
    /// where Update would have called DoMainAction.
    /// </summary>
    private static readonly Action<EnchantingTableUIPanelBase> NativeAction =
        AccessTools.MethodDelegate<Action<EnchantingTableUIPanelBase>>(
            AccessTools.Method(typeof(EnchantingTableUIPanelBase), "DoMainAction"));
    /// <summary>
    /// Conversion awaiting payment confirmation; it is dropped with a refund on invalidation,
    /// cancel or table close.
    /// </summary>
    private static Work pending;
    /// <summary>
    /// Set only while Run executes the native action, so Deduct can find the deduction budget.
    /// </summary>
    private static Work executing;

    /// <summary>
    /// Snapshot of a conversion request taken when it first reaches completion; later passes
    /// compare the live UI against it.
    /// </summary>
    private sealed class Work
    {
        internal ConvertUI Panel;
        internal Player Player;
        internal EnchantingTable Table;
        internal int Level;
        internal MaterialConversionType Mode;
        internal List<Tuple<ConversionRecipeUnity, int>> Selection;
        internal List<ConfirmedMaterials.Cost> Costs;
        /// <summary>
        /// Per-prefab totals of Costs, so cost rows of Iron 5 and Iron 3 give Iron 8, which Deduct
        /// counts down.
        /// </summary>
        internal Dictionary<string, int> Deductions;
        internal ConfirmedMaterials.Reservation Reservation;
        internal bool Ready;
        internal bool Executing;

        internal bool Valid()
        {
            // Any change of panel, player, table, range, feature level or conversion mode since
            // the snapshot invalidates the work.
            if (!Panel || !Panel.gameObject.activeInHierarchy || Player != Player.m_localPlayer || Player.IsDead() ||
                !Table || !Table.InUseDistance(Player) || EnchantingTableUI.instance.SourceTable != Table ||
                Table.GetFeatureLevel(EnchantingFeature.Convert) != Level || ConfirmedConversion.Mode(Panel) != Mode)
                return false;
            // Once Gate lets completion through, Update clears the in-progress flag before Run
            // checks validity, so the flag and selection checks are skipped.
            if (Executing) return true;
            // Otherwise the selection must still match element by element (same recipe, same
            // amount, same order).
            var selection = Panel.AvailableItems.GetSelectedItems<ConversionRecipeUnity>();
            return InProgress(Panel) && selection.Count == Selection.Count &&
                selection.Zip(Selection, (first, second) => first.Item1 == second.Item1 && first.Item2 == second.Item2).All(value => value);
        }
    }

    private static bool Ready(EnchantingTableUIPanelBase panel)
    {
        // Other panels keep native behaviour.
        if (!(panel is ConvertUI conversion)) return true;
        if (pending is not null)
        {
            // Refund and clear pending before Cancel, so the Cancelled prefix finds nothing to
            // refund a second time.
            if (!pending.Valid())
            {
                pending.Reservation?.Refund();
                pending = null;
                conversion.Cancel();
                return false;
            }
            // While unconfirmed, readiness is requested again on later passes; the callback does
            // nothing if this work was replaced or became invalid.
            if (!pending.Ready && pending.Reservation is not null)
            {
                var waiting = pending;
                waiting.Reservation.PrepareExecution(() =>
                {
                    if (pending == waiting && waiting.Valid()) waiting.Ready = true;
                });
            }
            if (!pending.Ready) return false;
            // Lets Valid tolerate the in-progress flag being cleared next.
            pending.Executing = true;
            return true;
        }
        var table = EnchantingTableUI.instance.SourceTable;
        var player = Player.m_localPlayer;
        var selected = conversion.AvailableItems.GetSelectedItems<ConversionRecipeUnity>();
        // No usable table or player, or nothing selected: abandon the action.
        if (!table || !player || !table.IsFeatureUnlocked(EnchantingFeature.Convert) || selected.Count == 0)
        {
            conversion.Cancel();
            return false;
        }
        // Each native cost row becomes a prefab-name and amount cost; shard costs in shard mode
        // are CarriedOnly.
        var costs = ConvertUI.GetConversionCost(selected)
            .Select(row => new ConfirmedMaterials.Cost
            {
                Prefab = row.Item.m_dropPrefab.name,
                Amount = row.Item.m_stack,
                CarriedOnly = Mode(conversion) == MaterialConversionType.Shard && Shards.IsShard(row.Item),
                Unprotected = SalvageJunkProtection.IsJunk(conversion)
            }).ToList();
        var work = new Work
        {
            Panel = conversion,
            Player = player,
            Table = table,
            Level = table.GetFeatureLevel(EnchantingFeature.Convert),
            Mode = Mode(conversion),
            Selection = selected,
            Costs = costs,
            Deductions = costs.GroupBy(cost => cost.Prefab).ToDictionary(group => group.Key, group => group.Sum(cost => cost.Amount))
        };
        pending = work;
        // With the no-cost cheat an empty cost list is reserved, but the work still waits for
        // confirmation. The failure callback clears only if this work is still pending.
        if (!ConfirmedMaterials.Begin(player.NoCostCheat() ? new List<ConfirmedMaterials.Cost>() : costs, work.Valid,
            reservation =>
            {
                work.Reservation = reservation;
                reservation.PrepareExecution(() =>
                {
                    if (pending == work && work.Valid()) work.Ready = true;
                });
            }, () =>
            {
                if (pending != work) return;
                pending = null;
                if (conversion) conversion.Cancel();
            }))
        {
            // Begin refused outright: drop the work and cancel.
            pending = null;
            conversion.Cancel();
        }
        // This first pass never completes; completion waits for a later pass after Ready is set.
        return false;
    }
    [HarmonyTranspiler, HarmonyPatch(typeof(EnchantingTableUIPanelBase), "Update")]
    private static IEnumerable<CodeInstruction> Gate(IEnumerable<CodeInstruction> instructions,
        System.Reflection.Emit.ILGenerator generator)
    {
        var code = instructions.ToList();
        var action = AccessTools.Method(typeof(EnchantingTableUIPanelBase), "DoMainAction");
        var call = code.FindIndex(instruction => instruction.Calls(action));
        var flag = code.FindIndex(instruction => instruction.StoresField(
            AccessTools.Field(typeof(EnchantingTableUIPanelBase), "_inProgress")));
        var ret = code.FindLastIndex(instruction => instruction.opcode == System.Reflection.Emit.OpCodes.Ret);
        // Requires exactly one DoMainAction call, preceded by the _inProgress = false store as
        // ldarg.0, constant 0, store; otherwise patching fails instead of letting the action run
        // before payment is confirmed.
        if (call < 0 || code.FindLastIndex(instruction => instruction.Calls(action)) != call || flag < 2 || flag >= call ||
            !code[flag - 2].IsLdarg(0) || !code[flag - 1].LoadsConstant(0L))
            throw new InvalidOperationException("Native conversion completion moved; payment cannot precede its output.");
        var alreadyComplete = generator.DefineLabel();
        // The final ret is the branch target, so a false Ready skips the flag store and the action
        // and leaves the panel in progress.
        code[ret].labels.Add(alreadyComplete);
        // Run is static and takes the panel that was the instance argument, so the opcode becomes
        // a plain call.
        code[call].opcode = System.Reflection.Emit.OpCodes.Call;
        code[call].operand = AccessTools.Method(typeof(ConfirmedConversion), nameof(Run));
        var gate = new[]
        {
            new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(ConfirmedConversion), nameof(Ready))),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Brfalse, alreadyComplete)
        };
        // Jumps that targeted the flag store now land on the gate, so no path reaches the store
        // without passing Ready.
        gate[0].labels.AddRange(code[flag - 2].labels);
        code[flag - 2].labels.Clear();
        code.InsertRange(flag - 2, gate);
        return code;
    }

    private static void Run(EnchantingTableUIPanelBase panel)
    {
        var conversion = panel as ConvertUI;
        if (conversion is null)
        {
            NativeAction(panel);
            return;
        }
        var work = pending;
        // Reaching completion without a ready, valid pending work throws, which stops the native
        // action.
        if (work is not { Ready: true } || !work.Valid()) throw new InvalidOperationException("Conversion reached completion without its confirmed payment.");
        // Cleared first, so the Cancelled and Closed prefixes no longer refund this work.
        pending = null;
        executing = work;
        try
        {
            // Deduct and Give call PrepaidMaterials.Current.Commit while the native action runs
            // inside this scope.
            using (new PrepaidMaterials.Execution(work.Player, work.Reservation, work.Costs, true)) NativeAction(panel);
        }
        finally
        {
            // Runs even if the action throws: executing is cleared, the list is refreshed if the
            // same table is still open, and the profile is saved.
            executing = null;
            if (conversion && work.Table && EnchantingTableUI.instance.SourceTable == work.Table)
                conversion.RefreshAvailableItems();
            Game.instance.SavePlayerProfile(false, false);
        }
    }

    private static void Deduct(InventoryManagement inventory, ItemDrop.ItemData item)
    {
        // Takes the place of the native removal and takes no item itself; the amount is charged
        // against the per-prefab budget. With Iron 8 left, removing 5 leaves 3, and a later 4
        // throws.
        var work = executing;
        var prefab = item.m_dropPrefab.name;
        if (work is null || !work.Deductions.TryGetValue(prefab, out var remaining) || remaining < item.m_stack)
            throw new InvalidOperationException("Conversion deduction does not match its reserved material cost.");
        work.Deductions[prefab] = remaining - item.m_stack;
        PrepaidMaterials.Current.Commit();
    }

    private static bool Give(InventoryManagement inventory, ItemDrop.ItemData item)
    {
        // Commits before the product is given.
        PrepaidMaterials.Current.Commit();
        return inventory.GiveItem(item);
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(ConvertUI), "DoMainAction")]
    private static IEnumerable<CodeInstruction> PaidCalls(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(
            Transpilers.CallInstead(instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(InventoryManagement), "RemoveItem", new[] { typeof(ItemDrop.ItemData) })),
                AccessTools.Method(typeof(ConfirmedConversion), nameof(Deduct)), 1, "Native conversion deduction moved."),
            instruction => instruction.Calls(AccessTools.Method(typeof(InventoryManagement), nameof(InventoryManagement.GiveItem), new[] { typeof(ItemDrop.ItemData) })),
            AccessTools.Method(typeof(ConfirmedConversion), nameof(Give)), 1, "Native conversion products moved.");

    [HarmonyPrefix, HarmonyPatch(typeof(ConvertUI), nameof(ConvertUI.Cancel))]
    private static void Cancelled(ConvertUI __instance)
    {
        // Refunds only the pending work of the cancelled panel.
        if (pending is not null && pending.Panel == __instance)
        {
            pending.Reservation?.Refund();
            pending = null;
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(EnchantingTableUI), "Hide")]
    private static void Closed()
    {
        // Closing the table UI refunds whatever is pending, whichever panel it belongs to.
        if (pending is not null)
        {
            pending.Reservation?.Refund();
            pending = null;
        }
    }
}
