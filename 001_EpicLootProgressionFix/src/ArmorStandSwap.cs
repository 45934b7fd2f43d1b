/*
 * A Left Alt hotkey on a stand's switch swaps the six worn armor and accessory pieces with what
 * the stand holds. Shortcut first gains ownership through WhenOwner, then Exchange calls Plan.
 * Plan reads the stand into one Position per wearable type, refuses any conflict, and chooses
 * inventory cells without changing anything. Exchange then removes the worn pieces, clears the
 * source slots, writes the worn pieces into their target slots, places the stored items and equips
 * them. If any equip fails, it reverses each step in turn. Hover adds the take and swap hints.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix {
  internal static class ArmorStandSwap {
    /// <summary>
    /// Index order matches Worn and positions. Indices 4 and 5, utility and trinket, are what the
    /// checks for i &gt;= 4 refer to.
    /// </summary>
    private static readonly ItemDrop.ItemData.ItemType[] Wearables = new ItemDrop.ItemData.ItemType[] {
      ItemDrop.ItemData.ItemType.Helmet,
      ItemDrop.ItemData.ItemType.Chest,
      ItemDrop.ItemData.ItemType.Legs,
      ItemDrop.ItemData.ItemType.Shoulder,
      ItemDrop.ItemData.ItemType.Utility,
      ItemDrop.ItemData.ItemType.Trinket,
    };
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] Worn = new string[] {
      "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem"
    }.Select(name => AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(name)).ToArray();
    private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueue = AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
    /// <summary>
    /// Items and Changed let Place put an item at an exact cell and refresh the inventory.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed), new Type[] { typeof(bool), typeof(bool) }));

    private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    /// <summary>
    /// Groups one wearable type. Worn is the piece on the player, and To or ToExtra is where it
    /// goes on the stand. Stored is the stand's piece, From or FromExtra is where it comes from,
    /// and Cell is its inventory cell. A value of -1 means none.
    /// </summary>
    private sealed class Position {
      internal ItemDrop.ItemData Worn, Stored;
      internal Vector2i WornCell, Cell;
      internal int From = -1, FromExtra = -1, To = -1, ToExtra = -1;
    }

    private static void Exchange(ArmorStand stand, ZNetView view, Player player) {
      if (player.IsDead() || !PrivateArea.CheckAccess(stand.transform.position, 0f, false)) return;
      Position[] positions = new Position[Wearables.Length];
      string refused = Plan(stand, view.GetZDO(), player, positions);
      if (refused != null) { player.Message(MessageHud.MessageType.Center, refused); return; }
      // Stops with no effect when the player wears nothing and the stand holds nothing of these
      // types.
      Position[] changed = positions.Where(position => position != null).ToArray(); if (changed.Length == 0) return;
      ZDO zdo = view.GetZDO();
      Inventory inventory = player.GetInventory();
      // Drops queued non-reload actions on items of any type being swapped.
      ActionQueue(player).RemoveAll(action => action.m_type != Player.MinorActionData.ActionType.Reload && action.m_item != null && Array.IndexOf(Wearables, action.m_item.m_shared.m_itemType) >= 0 && positions[Array.IndexOf(Wearables, action.m_item.m_shared.m_itemType)] != null);
      foreach (Position saved in changed) if (saved.Worn != null) { player.UnequipItem(saved.Worn); inventory.RemoveOneItem(saved.Worn); }
      // All sources are cleared before any target is written. Otherwise, in a slot that accepts
      // any type, clearing a stored helmet's slot could erase a chest that was just written into
      // it. A slot that is both source and target is skipped because it is overwritten next.
      foreach (Position saved in changed) {
        if (saved.From >= 0 && saved.From != saved.To) ArmorStandStorage.SetNative(view, saved.From, null);
        if (saved.FromExtra >= 0 && saved.FromExtra != saved.ToExtra) ArmorStandStorage.SetExtra(zdo, saved.FromExtra, null);
      }
      foreach (Position saved in changed) {
        if (saved.To >= 0) ArmorStandStorage.SetNative(view, saved.To, saved.Worn);
        if (saved.ToExtra >= 0) ArmorStandStorage.SetExtra(zdo, saved.ToExtra, saved.Worn);
      }
      foreach (Position saved in changed) if (saved.Stored != null) Place(inventory, saved.Stored, saved.Cell);
      // All stops at the first EquipItem that fails, and the rollback below then runs.
      if (changed.All(position => position.Stored == null || player.EquipItem(position.Stored))) { stand.m_effects.Create(stand.transform.position, Quaternion.identity); return; }
      foreach (Position saved in changed) if (saved.Stored != null) { player.UnequipItem(saved.Stored, false); inventory.RemoveItem(saved.Stored); }
      foreach (Position saved in changed) {
        if (saved.To >= 0) ArmorStandStorage.SetNative(view, saved.To, null);
        if (saved.ToExtra >= 0) ArmorStandStorage.SetExtra(zdo, saved.ToExtra, null);
      }
      foreach (Position saved in changed) {
        if (saved.From >= 0) ArmorStandStorage.SetNative(view, saved.From, saved.Stored);
        if (saved.FromExtra >= 0) ArmorStandStorage.SetExtra(zdo, saved.FromExtra, saved.Stored);
        if (saved.Worn != null) {
          // A worn stack larger than one still sits in the inventory, so it gets one back. A
          // single piece returns to its old cell.
          if (inventory.ContainsItem(saved.Worn)) { saved.Worn.m_stack++; Changed(inventory, false, false); } else Place(inventory, saved.Worn, saved.WornCell);
          player.EquipItem(saved.Worn, false);
        }
      }
      player.Message(MessageHud.MessageType.Center, "The game refused a piece, so the exchange was undone.");
    }

    private static void Place(Inventory inventory, ItemDrop.ItemData item, Vector2i cell) {
      item.m_gridPos = cell;
      Items(inventory).Add(item);
      Changed(inventory, false, false);
    }

    /// <summary>
    /// Returns null when the swap can go ahead, otherwise the message to show. It fills positions
    /// as it goes.
    /// </summary>
    private static string Plan(ArmorStand stand, ZDO zdo, Player player, Position[] positions) {
      for (int i = 0; i < stand.m_slots.Count; i++) {
        ItemDrop.ItemData item = ArmorStandStorage.Native(zdo, i, out bool unreadable);
        // An unreadable slot blocks only when it lists a wearable type among its supported types.
        if (unreadable) { if (stand.m_slots[i].m_supportedTypes.Any(type => Array.IndexOf(Wearables, type) >= 0)) return "The armor stand holds an item this game does not know."; }
        int type = item == null ? -1 : Array.IndexOf(Wearables, item.m_shared.m_itemType);
        // One Position per type cannot hold two stored items of the same type.
        if (type >= 0) { if (positions[type] != null) return $"The armor stand holds two {Wearables[type].ToString().ToLowerInvariant()} items; take them with E first."; positions[type] = new Position { Stored = item, From = i }; }
      }
      for (int extra = ArmorStandStorage.Utility; extra <= ArmorStandStorage.Trinket; extra++) {
        ItemDrop.ItemData item = ArmorStandStorage.Extra(zdo, extra, out bool unreadable);
        if (unreadable) return $"The armor stand holds an unreadable {ArmorStandStorage.ExtraType(extra).ToString().ToLowerInvariant()} record.";
        if (item != null) {
          int type = Array.IndexOf(Wearables, item.m_shared.m_itemType);
          if (positions[type] != null) return $"The armor stand holds two {Wearables[type].ToString().ToLowerInvariant()} items; take them with E first.";
          positions[type] = new Position { Stored = item, FromExtra = extra };
        }
      }
      for (int i = 0; i < Wearables.Length; i++) {
        ItemDrop.ItemData item = Worn[i](player);
        if (item != null) {
          Position position = positions[i] ?? (positions[i] = new Position());
          position.Worn = item;
          position.WornCell = item.m_gridPos;
          position.To = ArmorStandStorage.NativeSlot(stand, item);
          if (position.To < 0) position.ToExtra = ArmorStandStorage.ExtraFor(stand, item);
          if (position.To < 0 && position.ToExtra < 0) return $"{Name(item)} cannot hang on an armor stand.";
          ItemDrop.ItemData.ItemType currentType = position.To >= 0 ? ArmorStandStorage.NativeType(zdo, position.To) : ItemDrop.ItemData.ItemType.None;
          // A target slot that holds a non-wearable item is taken, because that item would not be
          // moved. So is a slot that an earlier worn piece already targets.
          if ((currentType != ItemDrop.ItemData.ItemType.None && Array.IndexOf(Wearables, currentType) < 0) || (position.To >= 0 && positions.Take(i).Any(earlier => earlier?.Worn != null && earlier.To == position.To))) return $"The armor stand's place for {Name(item)} is taken.";
        }
      }
      // Only matters when something will be equipped.
      if (positions.Any(position => position?.Stored != null) && (player.InAttack() || player.InDodge() || (player.IsSwimming() && !player.IsOnGround()))) return "Equipment cannot change right now.";
      for (int i = 0; i < Wearables.Length; i++) {
        ItemDrop.ItemData item = positions[i]?.Stored; if (item == null) continue;
        if (item.m_shared.m_useDurability && item.m_durability <= 0) return $"{Name(item)} is broken.";
        if (item.m_shared.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)) return $"{Name(item)} needs {item.m_shared.m_dlc}.";
        if (i >= 4 && Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel) return $"{Name(item)} is from a lower world level.";
      }
      Inventory inventory = player.GetInventory();
      // Cells of single worn pieces count as free because those pieces leave. A worn stack larger
      // than one still occupies its cell.
      HashSet<Vector2i> occupied = new HashSet<Vector2i>(inventory.GetAllItems().Where(item => !positions.Any(position => fix(position) && position.Worn == item)).Select(item => item.m_gridPos));
      // A stored piece takes the cell of the single worn piece of its type that it replaces.
      foreach (Position position in positions) if (position?.Stored != null && fix(position)) occupied.Add(position.Cell = position.WornCell);
      int view = EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
      for (int i = 0; i < Wearables.Length; i++) {
        Position position = positions[i]; if (position?.Stored == null || fix(position)) continue;
        // Tries the preferred equipment cell first, and searches only when it is missing or taken.
        if (!EquipmentAndQuickSlots.TryEquipmentCell(Wearables[i], out Vector2i cell) || occupied.Contains(cell)) {
          bool bottom = i >= 4;
          cell = new Vector2i(-1, -1);
          // Utility and trinket scan from row 0 downward, and armor scans from the last visible
          // row upward, each row left to right. For example, with 4 visible rows a helmet tries
          // row 3 first, then row 2.
          for (int y = 0; y < view && cell.x < 0; y++) for (int x = 0; x < inventory.GetWidth() && cell.x < 0; x++) if (!occupied.Contains(new Vector2i(x, bottom ? y : view - 1 - y))) cell = new Vector2i(x, bottom ? y : view - 1 - y);
          if (cell.x < 0) return $"Your inventory has no room for {Name(position.Stored)}.";
        }
        occupied.Add(position.Cell = cell);
      }
      return null;

      // True when the worn piece is a single item, so its cell is freed.
      bool fix(Position position) => position?.Worn != null && position.Worn.m_stack == 1;
    }

    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    private static class Shortcut {
      private static bool Prefix(Switch __instance, Humanoid character, bool hold, ref bool __result) {
        if (!ZInput.GetKey(KeyCode.LeftAlt) || character != Player.m_localPlayer) return true;
        ArmorStand stand = ArmorStandStorage.Stand(__instance); if (stand == null) return true;
        // A hold is consumed without acting. Without access, CheckAccess is told to show its
        // message.
        __result = !hold && PrivateArea.CheckAccess(stand.transform.position, 0, true);
        Player player = (Player)character;
        if (__result) ArmorStandStorage.WhenOwner(stand, player, view => Exchange(stand, view, player));
        return false;
      }
    }

    [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
    private static class Hover {
      private static void Postfix(Switch __instance, ref string __result) {
        ArmorStand stand = ArmorStandStorage.Stand(__instance);
        ZNetView view = stand ? ArmorStandStorage.View(stand) : null;
        if (view == null || !view.IsValid()) return;
        __result += HoverPreviews.Get(stand, 9, 0, () => Lines(stand, view));
      }

      private static string Lines(ArmorStand stand, ZNetView view) {
        // Without access there are no hints at all.
        if (!PrivateArea.CheckAccess(stand.transform.position, 0f, false)) return "";
        ZDO zdo = view.GetZDO(); bool retrievable = false;
        // Unreadable records also count, matching how HasExtra lets Attach retrieve them.
        for (int extra = ArmorStandStorage.Utility; extra <= ArmorStandStorage.Trinket; extra++) { ItemDrop.ItemData item = ArmorStandStorage.Extra(zdo, extra, out bool unreadable); retrievable |= item != null || unreadable; }
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        if (retrievable && stand.GetNrOfAttachedItems() == 0) builder.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take");
        builder.Append("\n[<color=yellow><b>Left Alt + $KEY_Use</b></color>] Swap equipment");
        return Localization.instance.Localize(builder.ToString());
      }
    }
  }
}
