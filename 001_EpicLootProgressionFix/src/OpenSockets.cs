/*
 * Reads the socket window's private static ShardUI fields by reflection. It reports the item, its
 * slot inventory and the panel's grid only while ShardUI.IsOpen, and null otherwise.
 */
using System;
using System.Reflection;
using EpicLoot.ShardStones;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class OpenSockets
{
    private static readonly AccessTools.FieldRef<ItemDrop.ItemData> item = AccessTools.StaticFieldRefAccess<ItemDrop.ItemData>(AccessTools.Field(typeof(ShardUI), "_item"));
    private static readonly AccessTools.FieldRef<Inventory> row = AccessTools.StaticFieldRefAccess<Inventory>(AccessTools.Field(typeof(ShardUI), "_slots"));
    private static readonly FieldInfo panel = AccessTools.Field(typeof(ShardUI), "_panel");
    /// <summary>
    /// Looked up on the _panel field's declared type. A missing Grid property, or one not typed
    /// InventoryGrid, throws during type initialization rather than at first use.
    /// </summary>
    private static readonly PropertyInfo panelGrid = AccessTools.Property(panel.FieldType, "Grid") is { PropertyType: { } type } member && type == typeof(InventoryGrid)
        ? member
        : throw new MissingMemberException("ShardSlotPanel", "Grid");
    internal static ItemDrop.ItemData? Item => ShardUI.IsOpen ? item() : null;
    internal static Inventory? Row => ShardUI.IsOpen ? row() : null;
    internal static InventoryGrid? Grid => ShardUI.IsOpen ? (InventoryGrid)panelGrid.GetValue(panel.GetValue(null))! : null;
}
