/*
 * Reads EquipmentAndQuickSlots' slot layout by name, so other classes can tell the visible bag rows
 * from the equipment and quick-slot cells below them. Initialize binds the layout's visible row
 * count and cell lookup, the slot properties and the six quick-slot hotkeys; VisibleRows stays null
 * while the mod is absent. The slot cells are found by walking the hidden rows left to right.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class EquipmentAndQuickSlots
{
    internal static Func<int> VisibleRows;
    // While set, the player's grid is sized to its visible rows only.
    internal static bool FinalBagHeight = true;
    private static Func<Vector2i, object> slotAt;
    private static MethodInfo itemFits;
    private static PropertyInfo active, quickSlot, equipmentSlot;
    private static readonly ConfigEntry<KeyboardShortcut>[] QuickSlotKeys = new ConfigEntry<KeyboardShortcut>[6];

    internal static void Initialize()
    {
        if (!PluginIds.TryGet(PluginIds.EquipmentAndQuickSlots, out PluginInfo plugin)) return;
        Type layout = plugin.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.Slots", true);
        Type slot = layout.GetNestedType("Slot");
        MethodInfo at = AccessTools.Method(layout, "GetSlotInGrid", new[] { typeof(Vector2i) });
        MethodInfo rows = AccessTools.PropertyGetter(layout, "VisibleRows");
        itemFits = slot == null ? null : AccessTools.Method(slot, "ItemFits");
        active = slot == null ? null : AccessTools.Property(slot, "IsActive");
        quickSlot = slot == null ? null : AccessTools.Property(slot, "IsQuickSlot");
        equipmentSlot = slot == null ? null : AccessTools.Property(slot, "IsEquipmentSlot");
        if (at == null || rows == null || itemFits == null || active == null || quickSlot == null || equipmentSlot == null)
            throw new InvalidOperationException("EquipmentAndQuickSlots' slot layout moved.");
        for (int index = 0; index < QuickSlotKeys.Length; index++)
            if (!plugin.Instance.Config.TryGetEntry("Hotkeys", $"Quick slot hotkey {index + 1}", out QuickSlotKeys[index]))
                throw new InvalidOperationException("EquipmentAndQuickSlots' hotkey settings moved.");
        slotAt = AccessTools.MethodDelegate<Func<Vector2i, object>>(at);
        VisibleRows = AccessTools.MethodDelegate<Func<int>>(rows);
    }

    /// <summary>
    /// The cell of the first active equipment slot that takes an item of this type.
    /// </summary>
    internal static bool TryEquipmentCell(ItemDrop.ItemData.ItemType type, out Vector2i cell)
    {
        var probe = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type } };
        return TryFind(slot => (bool)equipmentSlot.GetValue(slot) && Fits(slot, probe), 0, out cell, out _);
    }

    /// <summary>
    /// The cell of the quick slot whose hotkey was pressed this frame, and a filter for what it
    /// takes.
    /// </summary>
    internal static bool TryPressedQuickSlot(out Vector2i target, out Func<ItemDrop.ItemData, bool> fits)
    {
        int pressed = VisibleRows == null ? -1 : Array.FindIndex(QuickSlotKeys, key => key != null && key.Value.IsDown());
        object found = null;
        target = default;
        bool any = pressed >= 0 && TryFind(slot => (bool)quickSlot.GetValue(slot), pressed, out target, out found);
        fits = any ? item => Fits(found, item) : null;
        return any;
    }

    private static bool Fits(object slot, ItemDrop.ItemData item) => (bool)itemFits.Invoke(slot, new object[] { item });

    // Walks the hidden rows and returns the skip-th active slot that matches.
    private static bool TryFind(Func<object, bool> match, int skip, out Vector2i cell, out object found)
    {
        Inventory inventory = Player.m_localPlayer?.GetInventory();
        for (int y = VisibleRows == null || inventory == null ? int.MaxValue : VisibleRows(); inventory != null && y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                object slot = slotAt(new Vector2i(x, y));
                if (slot == null || !(bool)active.GetValue(slot) || !match(slot) || skip-- > 0) continue;
                cell = new Vector2i(x, y);
                found = slot;
                return true;
            }
        cell = default;
        found = null;
        return false;
    }
}
