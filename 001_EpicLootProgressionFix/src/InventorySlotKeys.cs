/*
 * Lets number keys act on the item under the cursor while the inventory is open, running after
 * each InventoryGui.Update. When a socket view is open and the hovered item can be socketed or is
 * already socketed, keys 1–9 pick a socket and ShardstoneShortcuts does the move. Otherwise, a
 * hotbar button with no modifier held, or else a quick-slot key resolved by
 * EquipmentAndQuickSlots, gives a target cell. A chest item is then handed to ChestHotbarTransfer,
 * and a bag item is swapped into that cell directly.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventorySlotKeys
    {
        /// <summary>
        /// Reaches private members through Harmony accessors; Changed is the inventory's own change
        /// call, made after positions are swapped.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Animator> Animator = AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
        private static readonly System.Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        /// <summary>
        /// When true, Postfix returns at once on frames with no key press or hotbar button, before
        /// the costlier checks run.
        /// </summary>
        internal static bool KeysFirst = true;
        private static readonly string[] HotbarButtons = { "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8" };
        private static readonly string[] HotbarAltButtons = { "Hotbar1Alt", "Hotbar2Alt", "Hotbar3Alt", "Hotbar4Alt", "Hotbar5Alt", "Hotbar6Alt", "Hotbar7Alt", "Hotbar8Alt" };

        /// <summary>
        /// Keys act only when the player inventory is fully shown, no item is being dragged or
        /// split, no other menu, prompt or focused text field holds input, and the player is alive
        /// and free to act.
        /// </summary>
        private static bool InputAllowed(InventoryGui gui, GameObject drag)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !InventoryGui.IsVisible() || !Animator(gui).GetBool("visible")
                || gui.m_playerGrid.GetInventory() != player.GetInventory() || drag != null || gui.m_splitDialog.IsActive
                || EpicLoot.InventoryPromptHost.IsOpen || player.IsDead() || player.InCutscene() || player.IsTeleporting()
                || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible()
                || TextInput.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()
                || (TextViewer.instance != null && TextViewer.instance.IsVisible()) || GameCamera.InFreeFly())
                return false;
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            if (selected == null) return true;
            if (selected.GetComponentInParent<InputField>()?.isFocused ?? false) return false;
            return !(selected.GetComponentInParent<TMP_InputField>()?.isFocused ?? false);
        }

        private static int PressedSocket(int sockets)
        {
            // Keys 1–9, on the main row or the keypad, map to sockets 0–8; a row with 3 sockets
            // accepts only keys 1 to 3.
            for (int socket = 0; socket < System.Math.Min(9, sockets); socket++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + socket) || Input.GetKeyDown(KeyCode.Keypad1 + socket)) return socket;
            }
            return -1;
        }

        private static int PressedHotbar(Inventory inventory)
        {
            // Limited to the eight named hotbar buttons and to the inventory width.
            for (int slot = 0; slot < System.Math.Min(8, inventory.GetWidth()); slot++)
            {
                if (ZInput.GetButtonDown(HotbarButtons[slot]) || ZInput.GetButtonDown(HotbarAltButtons[slot])) return slot;
            }
            return -1;
        }

        private static void Postfix(InventoryGui __instance, GameObject ___m_dragGo)
        {
            if (KeysFirst && Player.m_localPlayer != null && !Input.anyKeyDown && PressedHotbar(Player.m_localPlayer.GetInventory()) < 0) return;
            if (!InputAllowed(__instance, ___m_dragGo)) return;
            bool modified = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftControl)
                || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Vector3 mouse = Input.mousePosition;
            var cursor = new Vector2i(Mathf.RoundToInt(mouse.x), Mathf.RoundToInt(mouse.y));
            // A chest item is looked up only when no bag item is under the cursor.
            ItemDrop.ItemData hovered = __instance.m_playerGrid.GetItem(cursor);
            InventoryGrid containerGrid = GameFields.ContainerGrid(__instance);
            ItemDrop.ItemData chestItem = hovered == null && __instance.IsContainerOpen() && containerGrid.gameObject.activeInHierarchy ? containerGrid.GetItem(cursor) : null;
            // Holding Alt, Ctrl or Shift skips the socket shortcuts.
            if (!modified && (OpenSockets.Row != null || OpenSockets.Item != null))
            {
                InventoryGrid socketGrid = OpenSockets.Grid;
                ItemDrop.ItemData socketed = socketGrid != null && socketGrid.gameObject.activeInHierarchy && socketGrid.GetInventory() == OpenSockets.Row ? socketGrid.GetItem(cursor) : null;
                if (socketed != null || ShardstoneShortcuts.Socketable(hovered) || ShardstoneShortcuts.Socketable(chestItem))
                {
                    // If the socket view cannot be opened, the press ends here and does not fall
                    // through to hotbar moves.
                    if (!ShardstoneShortcuts.Open(__instance)) return;
                    int socket = PressedSocket(OpenSockets.Row.GetWidth());
                    if (socket < 0) return;
                    if (socketed != null) { ShardstoneShortcuts.Move(__instance, socketed, socket); return; }
                    if (hovered != null) { ShardstoneShortcuts.Place(__instance, hovered, socket, true); return; }
                    ShardstoneShortcuts.PlaceFromChest(__instance, chestItem, socket);
                    return;
                }
            }
            if (hovered == null && chestItem == null) return;
            Inventory inventory = Player.m_localPlayer.GetInventory();
            int slot = modified ? -1 : PressedHotbar(inventory);
            System.Func<ItemDrop.ItemData, bool> fits = null;
            var target = new Vector2i(slot, 0);
            // With no hotbar slot, a quick-slot key can supply both the target cell and a filter
            // the item must pass.
            if (slot < 0 && !EquipmentAndQuickSlots.TryPressedQuickSlot(out target, out fits)) return;
            if (hovered == null)
            {
                if (fits == null || fits(chestItem)) ChestHotbarTransfer.Start(__instance, chestItem, target);
                return;
            }
            // Only items in visible rows move; VisibleRows, when set, replaces the inventory
            // height.
            if (hovered.m_gridPos.y < 0 || hovered.m_gridPos.y >= (EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight())) return;
            // Skipped when the item is already in the target, RecallRecovery reserves that cell,
            // or the filter rejects the item.
            if (hovered.m_gridPos == target || RecallRecovery.Reserves(inventory, target, null) || (fits != null && !fits(hovered))) return;
            ItemDrop.ItemData occupant = inventory.GetItemAt(target.x, target.y);
            // Swap: the item in the target cell takes the hovered item's old position, so two
            // items never share a cell.
            if (occupant != null) occupant.m_gridPos = hovered.m_gridPos;
            hovered.m_gridPos = target;
            Changed(inventory, false, false);
        }
    }
}
