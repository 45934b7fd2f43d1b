/*
 * Makes Quick Stack treat EquipmentAndQuickSlots' hidden cells as protected slots. Initialize
 * requires both mods and binds the IsSlotCell API to a delegate. It then postfixes Quick Stack's
 * slot predicate so HiddenRows can turn a false answer into true.
 */
using System;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // Quick Stack's shared slot predicate decides which cells sort, Store All and Quick Stack leave
    // alone. Extend it to EquipmentAndQuickSlots' equipment and quick slots.
    internal static class QuickStackEquipmentSlots
    {
        internal static void Initialize(IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
        {
            if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out var quickStack)
                || !PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out var equipmentSlots))
            {
                return;
            }

            // GetType with true throws when the type is missing, so only a missing method reaches
            // the check below.
            var check = AccessTools.Method(quickStack.Instance.GetType().Assembly
                .GetType("QuickStackStore.CompatibilitySupport", true), "InternalIsEquipOrQuickSlot");
            if (check == null)
            {
                throw new InvalidOperationException("Quick Stack's slot check moved.");
            }

            var api = equipmentSlots.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.API");
            var isCell = api == null ? null : AccessTools.Method(api, "IsSlotCell",
                new[] { typeof(int), typeof(int), typeof(string).MakeByRefType() });
            if (isCell == null)
            {
                throw new InvalidOperationException("EquipmentAndQuickSlots' slot API changed.");
            }

            // slotCell is set before the postfix is installed, so HiddenRows never runs while it
            // is unset.
            slotCell = AccessTools.MethodDelegate<SlotCell>(isCell);
            harmony.Patch(check, postfix: new HarmonyMethod(typeof(QuickStackEquipmentSlots), nameof(HiddenRows)));
            log.LogInfo("Quick Stack's sort, Store All and Quick Stack leave EquipmentAndQuickSlots' equipment and quick slots alone.");
        }

        private delegate bool SlotCell(int x, int y, ref string slotId);
        private static SlotCell slotCell;

        // Rows below the visible inventory hold EquipmentAndQuickSlots' slots. Equipment cells always
        // count as slots; quick cells count only when restockable slots are included.
        private static void HiddenRows(Vector2i itemPos, bool includeRestockableSlots, ref bool __result)
        {
            // A true answer from Quick Stack is kept, and cells in visible rows keep whatever
            // Quick Stack answered.
            if (__result || itemPos.y < EquipmentAndQuickSlots.VisibleRows())
            {
                return;
            }

            string slotId = null;
            var inQuickSlot = slotCell(itemPos.x, itemPos.y, ref slotId) && slotId.StartsWith("Quick", StringComparison.Ordinal);

            // Any hidden cell not reported as a Quick slot counts as a slot. A Quick cell counts
            // only when includeRestockableSlots is true; for example, a Quick cell with the flag
            // false stays false and is not left alone.
            __result = includeRestockableSlots || !inQuickSlot;
        }
    }
}
