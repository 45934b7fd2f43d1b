/*
 * Prefixes MultiUserChest's chest-removal method, and for a request with no concrete cell decides
 * whether to let it run as is, pin it to a cell, or answer it here. Room is judged from the
 * destination's free stack space and its first free visible cell. Whether the destination is busy
 * is judged from MultiUserChest's pending package requests. FreeCell uses the same free-cell rules
 * as ChestHotbarTransfer but scans from row 0.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // For a chest withdrawal without a concrete target cell, picks the first free visible cell
    // of the destination when it is needed. While another request for that inventory is still
    // pending and no cell is free, the withdrawal is answered with an empty removal request
    // instead of running.
    internal static class ChestRequestRoom
    {
        private static IDictionary pending;
        private static Type request;
        private static PropertyInfo source, destination;
        private static ConstructorInfo refusal;
        private static MethodInfo blockGet, slotBlocked;

        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo instance)) return;
            Assembly muc = instance.Instance.GetType().Assembly;
            pending = AccessTools.Field(muc.GetType("MultiUserChest.PackageHandler", true), "Packages")?.GetValue(null) as IDictionary;
            request = muc.GetType("MultiUserChest.IRequest", true);
            source = AccessTools.Property(request, "SourceInventory");
            destination = AccessTools.Property(request, "TargetInventory");
            refusal = AccessTools.Constructor(muc.GetType("MultiUserChest.RequestChestRemove", true), new[] { typeof(Vector2i), typeof(Vector2i), typeof(int), typeof(ItemDrop.ItemData), typeof(Inventory), typeof(Inventory) }, false);
            Type blockType = muc.GetType("MultiUserChest.InventoryBlock", true);
            blockGet = AccessTools.Method(blockType, "Get");
            slotBlocked = AccessTools.Method(blockType, "IsSlotBlocked");
            MethodInfo enterChest = AccessTools.Method(muc.GetType("MultiUserChest.ContainerHandler", true), "RemoveItemFromChest");
            if (pending == null || source == null || destination == null || refusal == null || blockGet == null || slotBlocked == null || enterChest == null)
                throw new InvalidOperationException("MultiUserChest's chest removal changed.");
            harmony.Patch(enterChest, prefix: new HarmonyMethod(typeof(ChestRequestRoom), nameof(Admit)));
        }

        private static bool Admit(Container container, ItemDrop.ItemData item, Inventory destinationInventory, ref Vector2i to, int dragAmount, ref object __result)
        {
            // A request that already names a cell, or that has no item or destination, passes
            // through unchanged.
            if (to.x >= 0 && to.y >= 0 || item == null || destinationInventory == null) return true;
            // A negative drag amount means the whole stack; otherwise the amount is capped at the
            // stack size, so dragging 80 from a stack of 50 moves 50.
            int movingAmount = dragAmount < 0 ? item.m_stack : Mathf.Min(dragAmount, item.m_stack);
            bool hasCell = FreeCell(destinationInventory, out Vector2i cell);
            bool busy = Waiting(destinationInventory);
            // When nothing is pending, the request runs as is if there is no free cell or if
            // existing stacks can take everything, for example 20 items with room for 30 on
            // stacks.
            if (!busy && (!hasCell || destinationInventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= movingAmount)) return true;
            if (hasCell)
            {
                // Otherwise the first free cell is pinned as the target through the ref parameter.
                to = cell;
                return true;
            }
            // When the destination is busy and has no free cell, the original is skipped and an
            // empty removal request with zero cells, zero amount and no item is returned instead.
            __result = refusal.Invoke(new object[] { Vector2i.zero, Vector2i.zero, 0, null, container.GetInventory(), destinationInventory });
            return false;
        }

        private static bool Waiting(Inventory inventory)
        {
            // Any pending request whose source or target is this inventory marks it as busy.
            foreach (object value in pending.Values)
                if (request.IsInstanceOfType(value) && (destination.GetValue(value) == inventory || source.GetValue(value) == inventory))
                    return true;
            return false;
        }

        private static bool FreeCell(Inventory inventory, out Vector2i cell)
        {
            // The block is fetched once for the whole scan.
            object block = blockGet.Invoke(null, new object[] { inventory });
            int rows = EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null && !RecallRecovery.Reserves(inventory, cell = new Vector2i(x, y), null) && !(bool)slotBlocked.Invoke(block, new object[] { cell })) return true;
            cell = default;
            return false;
        }
    }
}
