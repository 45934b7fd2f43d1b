/*
 * Makes the inventory's own placement and capacity checks respect cells reserved by RecallRecovery
 * and ChestHotbarTransfer. Automatic placement sees a reserved empty cell as filled, and an
 * explicitly chosen cell is refused when another item holds it. Empty-cell counts and room checks
 * subtract the reserved cells within the counted rows. An item with a valid preferred cell is
 * routed there by AddItem, and its reservation is released once it is added; the quick slots
 * plugin, when loaded, gets the same treatment.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class RecallSlots
    {
        /// <summary>
        /// Uses the quick slots plugin's visible rows when its delegate is set, otherwise the whole
        /// grid height.
        /// </summary>
        private static int CountedRows(Inventory inventory)
            => EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();

        /// <summary>
        /// Placeholder returned for reserved empty cells; FindEmptySlot only needs it to be
        /// non-null.
        /// </summary>
        private static readonly ItemDrop.ItemData Kept = new ItemDrop.ItemData();

        /// <summary>
        /// Replaces GetItemAt inside FindEmptySlot: a real item is returned as it is, an unreserved
        /// empty cell gives null, and a reserved empty cell gives Kept.
        /// </summary>
        private static ItemDrop.ItemData Occupant(Inventory inventory, int x, int y)
        {
            var item = inventory.GetItemAt(x, y);
            if (item == null && !RecallRecovery.Reserves(inventory, new Vector2i(x, y)) &&
                !ChestHotbarTransfer.Reserves(inventory, new Vector2i(x, y))) return null;
            return item ?? Kept;
        }

        // Automatic pickup checks cells in increasing order. Present a held reserved
        // cell as occupied for that search, while AddItem below still receives the
        // preferred cell unchanged.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        private static class AutomaticPlacement
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(AccessTools.Method(typeof(Inventory), nameof(Inventory.GetItemAt))),
                    AccessTools.Method(typeof(RecallSlots), nameof(Occupant)), 2,
                    "Inventory.FindEmptySlot changed; recalling weapons cannot keep their cells.");
        }

        // Refuse a chosen cell that is reserved for another returning item.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class ChosenCell
        {
            // skipValidPositionCheck bypasses the refusal. Otherwise, a cell held by another
            // recall item or by ChestHotbarTransfer returns false and the original AddItem never
            // runs. The returning item's own reservation does not block it.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, bool skipValidPositionCheck, ref bool __result)
            {
                if (skipValidPositionCheck || (!RecallRecovery.Reserves(__instance, new Vector2i(x, y), item) &&
                    !ChestHotbarTransfer.Reserves(__instance, new Vector2i(x, y)))) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        private static class EmptyCells
        {
            /// <summary>
            /// Runs last so that the subtraction applies to the final count; 5 empty cells with 2
            /// reserved free cells report 3.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref int __result)
                => __result -= RecallRecovery.ReservedFreeCells(__instance, CountedRows(__instance)) +
                    ChestHotbarTransfer.ReservedFreeCells(__instance, CountedRows(__instance));
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        private static class AnyEmptyCell
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                // Rechecks only when cells are reserved, using the adjusted GetEmptySlots: a
                // single empty cell that is reserved gives 0, and so false.
                if (__result && (RecallRecovery.ReservedFreeCells(__instance, CountedRows(__instance)) > 0 ||
                    ChestHotbarTransfer.ReservedFreeCells(__instance, CountedRows(__instance)) > 0))
                    __result = __instance.GetEmptySlots() > 0;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class Capacity
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                // A free preferred cell always admits the item. Otherwise, when cells are
                // reserved, room is the stack space plus the adjusted empty cells times the max
                // stack. For one unstackable weapon with no stack space whose only empty cell is
                // reserved, 0 + 0 × 1 ≥ 1 is false.
                if (RecallRecovery.PreferredCell(__instance, item, out _)) __result = true;
                else if (__result && (RecallRecovery.ReservedFreeCells(__instance, CountedRows(__instance)) > 0 ||
                    ChestHotbarTransfer.ReservedFreeCells(__instance, CountedRows(__instance)) > 0))
                    __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + __instance.GetEmptySlots() *
                        item.m_shared.m_maxStackSize >= (stack > 0 ? stack : item.m_stack);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        private static class Return
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Places the item in its preferred cell when possible and skips the original
                // method; if there is no such cell or that add fails, normal placement runs.
                if (!RecallRecovery.PreferredCell(__instance, item, out var cell) || !__instance.AddItem(item, cell)) return true;
                __result = true;
                return false;
            }

            // Harmony runs this even when the prefix skipped the original method, so either path
            // releases the reservation.
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result)
            {
                if (__result) RecallRecovery.Returned(__instance, item);
            }
        }

        // When the optional quick slots plugin is loaded, its slots also treat
        // reserved cells as taken.
        [HarmonyPatch]
        private static class QuickSlots
        {
            /// <summary>
            /// The patch is applied only when that plugin is loaded.
            /// </summary>
            private static bool Prepare() => PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out _);

            private static System.Reflection.MethodBase TargetMethod()
            {
                if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out var plugin)) return null;
                return AccessTools.PropertyGetter(plugin.Instance.GetType().Assembly
                    .GetType("EquipmentAndQuickSlots.Slots+Slot", true), "IsFree");
            }

            /// <summary>
            /// ____gridPos reads the slot's _gridPos field; a slot whose cell is reserved in the
            /// local inventory reports that it is not free.
            /// </summary>
            private static void Postfix(Vector2i ____gridPos, ref bool __result)
            {
                if (__result && RecallRecovery.Reserves((Player.m_localPlayer as Humanoid)?.GetInventory(), ____gridPos))
                    __result = false;
            }
        }
    }
}
