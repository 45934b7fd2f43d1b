/*
 * Adds number-key shortcuts to the open inventory, checked after every InventoryGui.Update.
 * InputAllowed rejects the frame when the local player's inventory is not shown, a drag or dialog
 * is active, another panel or text field holds input, or any modifier key is held. The item under
 * the pointer then picks the action. With a socket view open, a hovered shard or rune goes to the
 * socket slot for keys 1–9. With no hovered player item, a hovered container item goes to a hotbar
 * slot. Otherwise the hovered item swaps with the top-row item in the pressed column.
 */
using System;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>
/// Number keys while the inventory is open: place a hovered shard or rune into a socket,
/// send a hovered container item to a hotbar slot, or swap a hovered inventory item
/// into the corresponding top-row slot.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class InventorySlotKeys
{
  /// <summary>
  /// Reads the private animator whose visible flag tells whether the inventory panel is really
  /// showing.
  /// </summary>
  private static readonly AccessTools.FieldRef<InventoryGui, Animator> Animator =
      AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");

  private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool,
      bool>>(AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed)));

  private static bool InputAllowed(InventoryGui gui, GameObject drag)
  {
    Player player = Player.m_localPlayer;
    if (player == null || !InventoryGui.IsVisible() || !Animator(gui).GetBool("visible") ||
        !ReferenceEquals(gui.m_playerGrid.GetInventory(), player.GetInventory()) || drag != null ||
        gui.m_splitDialog.IsActive || InventoryPromptHost.IsOpen || player.IsDead() ||
        player.InCutscene() || player.IsTeleporting() ||
        (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible() ||
        TextInput.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() ||
        (TextViewer.instance != null && TextViewer.instance.IsVisible()) || GameCamera.InFreeFly() ||
        Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightShift) ||
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl))
      return false;
    // A focused text field keeps the number keys for typing.
    GameObject current = EventSystem.current?.currentSelectedGameObject;
    return (current == null || (current.GetComponentInParent<InputField>()?.isFocused != true &&
        current.GetComponentInParent<TMP_InputField>()?.isFocused != true));
  }

  private static void Postfix(InventoryGui __instance, GameObject ___m_dragGo)
  {
    if (!InputAllowed(__instance, ___m_dragGo)) return;
    Vector3 pointer = Input.mousePosition;
    // The rounded pointer position selects the hovered item in the player grid; null means no
    // player item is under the pointer.
    ItemDrop.ItemData target = __instance.m_playerGrid.GetItem(new Vector2i(Mathf.RoundToInt(pointer.x),
        Mathf.RoundToInt(pointer.y)));
    if (SocketsUI.OpenInventory != null || SocketsUI.OpenEquipment != null)
    {
      if (target == null) return;
      if (!ShardstoneShortcuts.Open(__instance) || (!Shards.IsShard(target) &&
          !RuneStacks.IsRune(target))) return;
      // The socket grid's width caps the keys at nine; with a width of 4, only keys 1–4 on the top
      // row or the keypad are checked, and the first one pressed wins.
      for (int slot = 0; slot < Math.Min(9, SocketsUI.OpenInventory.GetWidth()); slot++)
        if (Input.GetKeyDown(KeyCode.Alpha1 + slot) || Input.GetKeyDown(KeyCode.Keypad1 + slot))
        {
          ShardstoneShortcuts.Place(__instance, target, slot, true);
          break;
        }

      return;
    }

    Inventory inventory = Player.m_localPlayer.GetInventory();
    if (target == null)
    {
      InventoryGrid grid = GameFields.ContainerGrid.Invoke(__instance);
      if (!__instance.IsContainerOpen() || !grid.gameObject.activeInHierarchy) return;
      ItemDrop.ItemData item = grid.GetItem(new Vector2i(Mathf.RoundToInt(pointer.x), Mathf.RoundToInt(pointer.y)));
      if (item == null) return;
      // The Hotbar1–Hotbar8 buttons and their Alt bindings map to slots 0–7, limited by the
      // inventory width.
      for (int slot = 0; slot < Math.Min(8, inventory.GetWidth()); slot++)
        if (!ZInput.GetButtonDown("Hotbar" + (slot + 1)) && !ZInput.GetButtonDown("Hotbar" + (slot + 1) + "Alt")) continue;
        else
        {
          ChestHotbarTransfer.Start(__instance, item, slot);
          break;
        }
      return;
    }

    // The hovered row must lie between 0 and the delegate's row count; without the delegate, the
    // full inventory height is the limit.
    int hiddenRows = EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
    if (target.m_gridPos.y < 0 || target.m_gridPos.y >= hiddenRows) return;

    for (int slot = 0; slot < Math.Min(8, inventory.GetWidth()); slot++)
      if (!ZInput.GetButtonDown("Hotbar" + (slot + 1)) && !ZInput.GetButtonDown("Hotbar" + (slot + 1) + "Alt")) continue;
      else
      {
        Vector2i position = new(slot, 0);
        // Pressing the column the item already occupies, or a position RecallRecovery reserves,
        // does nothing.
        if (target.m_gridPos == position || RecallRecovery.Reserves(inventory, position, null)) return;
        ItemDrop.ItemData displaced = inventory.GetItemAt(slot, 0);
        // The item at (slot, 0) takes the hovered item's old position, and the hovered item moves
        // to (slot, 0); for example, an item at (2,3) with Hotbar1 trades places with whatever is
        // at (0,0).
        if (displaced != null) displaced.m_gridPos = target.m_gridPos;
        target.m_gridPos = position;
        Changed(inventory, false, false);
        return;
      }
  }
}
