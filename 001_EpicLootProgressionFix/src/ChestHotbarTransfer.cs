/*
 * Takes items out of a MultiUserChest container for the local player by calling that mod's
 * chest-removal method through reflection. For equip and socket requests it finishes the job once
 * the removal response comes back. EquipFromChest and Socket pick a free bag cell, and Withdraw
 * stores what should arrive there in the single shared pending record before it issues the
 * request. Delivered, a postfix on the response handler, matches the item that lands in that cell
 * against the record and then equips or sockets it. Start records nothing and only moves a stack
 * into a chosen cell.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Moves items out of an open chest through MultiUserChest's own request path: equipping an
    // item on right-click, placing a stack into a chosen cell, or withdrawing a single shard and
    // socketing it once the delivery lands.
    internal static class ChestHotbarTransfer
    {
        // Ten seconds covers a slow delivery round trip; the deadline matters only while a
        // request is actually in flight.
        private sealed class Withdrawal
        {
            /// <summary>
            /// Target cell in the player inventory; Delivered looks only here, so the item must
            /// land exactly in this cell.
            /// </summary>
            internal Vector2i Cell;
            /// <summary>
            /// Drop-prefab name, quality and variant together identify the arriving item, because
            /// the ItemData that lands is a different object from the one taken from the chest.
            /// </summary>
            internal string Prefab;
            internal int Quality;
            internal int Variant;
            internal float Deadline;
            /// <summary>
            /// Stone, Host and Socket are filled only for socket requests; Socket stays -1 for an
            /// equip, which is how Delivered tells the two apart.
            /// </summary>
            internal ItemDrop.ItemData Stone;
            internal ItemDrop.ItemData Host;
            internal int Socket = -1;
        }

        /// <summary>
        /// Bound once to Inventory's non-public Changed method so Start can announce a grid
        /// position it edited directly.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        /// <summary>
        /// Only one equip or socket withdrawal is tracked at a time: EquipFromChest and Socket
        /// clear it, Withdraw sets it and Delivered consumes it.
        /// </summary>
        private static Withdrawal pending;

        /// <summary>
        /// These stay null when MultiUserChest is absent, which Start and Socket check before doing
        /// anything.
        /// </summary>
        private static MethodInfo removeFromChest, blockGet, slotBlocked;

        /// <summary>
        /// An expired record no longer counts as waiting, so a lost response holds back new
        /// requests only until the deadline.
        /// </summary>
        internal static bool Waiting => pending != null && Time.time < pending.Deadline;

        internal static void Initialize(IntegrationPatches patches)
        {
            // Without MultiUserChest nothing is patched; if the plugin is present but a member is
            // missing, the throw happens before any patch is applied.
            if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo plugin)) return;
            Assembly muc = plugin.Instance.GetType().Assembly;
            removeFromChest = AccessTools.Method(muc.GetType("MultiUserChest.ContainerHandler", true), "RemoveItemFromChest");
            Type blockType = muc.GetType("MultiUserChest.InventoryBlock", true);
            blockGet = AccessTools.Method(blockType, "Get");
            slotBlocked = AccessTools.Method(blockType, "IsSlotBlocked");
            if (removeFromChest == null || blockGet == null || slotBlocked == null)
                throw new InvalidOperationException("MultiUserChest's chest removal moved.");
            // Ordered after Epic Loot's prefix and before MultiUserChest's; a false return skips
            // the original right-click handling, and __runOriginal tells this prefix whether an
            // earlier one already skipped it.
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnRightClickItem"),
                prefix: new HarmonyMethod(typeof(ChestHotbarTransfer), nameof(EquipFromChest)) { after = new[] { "randyknapp.mods.epicloot" }, before = new[] { "com.maxsch.valheim.MultiUserChest" } });
            // The postfix receives the handler's first argument as __0, which is the inventory the
            // response was for.
            patches.Patch(AccessTools.Method(muc.GetType("MultiUserChest.InventoryHandler", true), "RPC_RequestItemRemoveResponse", new[] { typeof(Inventory), muc.GetType("MultiUserChest.RequestChestRemoveResponse", true) }), postfix: new HarmonyMethod(typeof(ChestHotbarTransfer), nameof(Delivered)));
        }

        // The target cell of an in-flight withdrawal stays free for its delivery.
        internal static bool Reserves(Inventory inventory, Vector2i cell) => Waiting && pending.Cell == cell && inventory == Player.m_localPlayer?.GetInventory();

        private static bool Free(Inventory inventory, Vector2i cell)
        {
            // A cell is free only if it is empty, not reserved by RecallRecovery and not blocked
            // by MultiUserChest's InventoryBlock for this inventory.
            return inventory.GetItemAt(cell.x, cell.y) == null && !RecallRecovery.Reserves(inventory, cell, null) && !(bool)slotBlocked.Invoke(blockGet.Invoke(null, new object[] { inventory }), new object[] { cell });
        }

        private static bool BagCell(Inventory inventory, out Vector2i cell)
        {
            int rows = EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
            // Row 0 is skipped and rows are scanned left to right; with (0,1) taken and (1,1)
            // free, (1,1) is returned. The full height is used when EquipmentAndQuickSlots gives
            // no row count.
            for (int y = 1; y < rows; y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (Free(inventory, cell = new Vector2i(x, y)))
                        return true;
            cell = default;
            return false;
        }

        // Moves the whole stack from the chest into the given cell, shifting whatever already
        // sits there into the bag first.
        internal static void Start(InventoryGui gui, ItemDrop.ItemData item, Vector2i target)
        {
            Player player = Player.m_localPlayer;
            Container container = GameFields.CurrentContainer(gui);
            // Acts only while this container is open and is not a tombstone, and only when the
            // visible container grid shows its inventory.
            if (removeFromChest == null || !container || container.GetComponent<TombStone>() || !gui.IsContainerOpen() || !GameFields.ContainerGrid(gui).gameObject.activeInHierarchy || GameFields.ContainerGrid(gui).GetInventory() != container.GetInventory()) return;
            ZNetView net = GameFields.ContainerView(container);
            if (!net || !net.IsValid() || !net.HasOwner() || !container.GetInventory().ContainsItem(item)) return;
            Inventory playerInventory = player.GetInventory();
            ItemDrop.ItemData displaced = playerInventory.GetItemAt(target.x, target.y);
            // An empty target must also be free, and a reserved target is refused even when it is
            // occupied.
            if (displaced == null && !Free(playerInventory, target) || RecallRecovery.Reserves(playerInventory, target, null)) return;
            if (displaced != null)
            {
                // The occupant is moved into a free bag cell by setting its position directly, and
                // Changed then refreshes the inventory before the chest stack is requested into
                // the emptied cell.
                if (!BagCell(playerInventory, out Vector2i cell)) { player.Message(MessageHud.MessageType.Center, "$msg_noroom"); return; }
                displaced.m_gridPos = cell;
                Changed(playerInventory, false, false);
            }
            // Requests the whole stack without setting a pending record, so nothing is equipped
            // afterwards.
            removeFromChest.Invoke(null, new object[] { container, item, playerInventory, target, player.GetZDOID(), item.m_stack, null });
        }

        // Right-clicking an equipable item in an open chest withdraws it through
        // MultiUserChest into a free bag cell and equips it once it arrives.
        private static bool EquipFromChest(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, bool __runOriginal)
        {
            Player player = Player.m_localPlayer;
            Container container = GameFields.CurrentContainer(__instance);
            // Returning true leaves every other right-click to the game, including clicks in the
            // player's own grid.
            if (!__runOriginal || item == null || !player || !item.IsEquipable() || !container || container.GetComponent<TombStone>() || grid.GetInventory() != container.GetInventory() || grid.GetInventory() == player.GetInventory()) return true;
            // A click during an in-flight withdrawal is swallowed so that a second request can't
            // overwrite the record.
            if (Waiting)
                return false;
            // Any record that is still present here has expired, so it is dropped.
            pending = null;
            ZNetView net = GameFields.ContainerView(container);
            // A failure still returns false, so the click is consumed either way.
            if (!net || !net.IsValid() || !net.HasOwner() || !container.GetInventory().ContainsItem(item))
                return false;
            if (!BagCell(player.GetInventory(), out Vector2i cell))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }
            Withdraw(container, item, item.m_stack, new Withdrawal { Cell = cell });
            return false;
        }

        /// <summary>
        /// Returns true only when the shard withdrawal was issued; every refusal returns false.
        /// </summary>
        internal static bool Socket(InventoryGui gui, ItemDrop.ItemData item, int slot)
        {
            Player player = Player.m_localPlayer;
            Container container = GameFields.CurrentContainer(gui);
            if (removeFromChest == null || !player || Waiting || !container || container.GetComponent<TombStone>() || !gui.IsContainerOpen() || GameFields.ContainerGrid(gui).GetInventory() != container.GetInventory()) return false;
            pending = null;
            ZNetView net = GameFields.ContainerView(container);
            if (!net || !net.IsValid() || !net.HasOwner() || !container.GetInventory().ContainsItem(item)) return false;
            if (!BagCell(player.GetInventory(), out Vector2i cell))
            {
                ShardstoneShortcuts.Refuse("$inventory_full");
                return false;
            }
            // One shard is withdrawn. The stone is cloned so Delivered compares against a copy
            // taken now, and the host is the item whose sockets are open at this moment.
            Withdraw(container, item, 1, new Withdrawal { Cell = cell, Stone = item.Clone(), Host = OpenSockets.Item, Socket = slot });
            return true;
        }

        private static void Withdraw(Container container, ItemDrop.ItemData item, int amount, Withdrawal withdrawal)
        {
            Player player = Player.m_localPlayer;
            Inventory playerInventory = player.GetInventory();
            // The prefab name is null when the item has no drop prefab, and such an arrival never
            // matches in Delivered.
            withdrawal.Prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            withdrawal.Quality = item.m_quality;
            withdrawal.Variant = item.m_variant;
            withdrawal.Deadline = Time.time + 10f;
            pending = withdrawal;
            removeFromChest.Invoke(null, new object[] { container, item, playerInventory, withdrawal.Cell, player.GetZDOID(), amount, null });
            // The record survives only if MultiUserChest blocked the target cell, which Delivered
            // waits out; an unblocked cell drops the record so Waiting doesn't hold back clicks.
            if (pending == withdrawal && !(bool)slotBlocked.Invoke(blockGet.Invoke(null, new object[] { playerInventory }), new object[] { withdrawal.Cell }))
                pending = null;
        }

        // Runs after MultiUserChest has handled the removal response: once the target cell is
        // no longer blocked and holds the expected item, it is socketed or equipped.
        private static void Delivered(Inventory __0)
        {
            Player player = Player.m_localPlayer;
            // Responses for other inventories are ignored, as is any response that arrives while
            // the target cell is still blocked; the record is kept for a later response.
            if (pending == null || !player || __0 != player.GetInventory() || (bool)slotBlocked.Invoke(blockGet.Invoke(null, new object[] { __0 }), new object[] { pending.Cell })) return;
            Withdrawal expected = pending;
            // The record is cleared before the match test, so one delivery triggers at most one
            // attempt even when the wrong item arrived.
            pending = null;
            ItemDrop.ItemData arrived = __0.GetItemAt(expected.Cell.x, expected.Cell.y);
            if (arrived == null || !arrived.m_dropPrefab || arrived.m_dropPrefab.name != expected.Prefab || arrived.m_quality != expected.Quality || arrived.m_variant != expected.Variant) return;
            if (expected.Socket >= 0)
            {
                // Sockets only if the same host item still has its sockets open and the arrived
                // shard is equivalent to the cloned stone.
                if (OpenSockets.Item == expected.Host && ShardstoneShortcuts.Equivalent(arrived, expected.Stone)) ShardstoneShortcuts.Place(InventoryGui.instance, arrived, expected.Socket, true);
            }
            else if (!player.IsItemEquiped(arrived)) player.UseItem(__0, arrived, true);
        }
    }
}
