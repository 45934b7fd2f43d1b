/*
 * Reflection wrappers around LootRoller's private nested LootOutput type. Other code can build
 * one, read its contents, create items through it and pass it to LootRoller's SpawnNormalItem. An
 * output carries either a list of spawned GameObjects or a list of inventory items. The readers
 * prefer the object list and fall back to the item list when the object list is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// EpicLoot's file-scoped private nested type exposes public APIs.
internal static class LootOutput
{
    private static readonly Type OutputType = AccessTools.Inner(
        typeof(LootRoller), "LootOutput");
    private static readonly FieldInfo ObjectItems =
        AccessTools.Field(OutputType, "Objects");
    private static readonly FieldInfo InventoryItems =
        AccessTools.Field(OutputType, "Items");
    private static readonly ConstructorInfo Constructor =
        AccessTools.Constructor(OutputType, new[]
        {
            typeof(List<GameObject>), typeof(List<ItemDrop.ItemData>)
        }, false);
    private static readonly MethodInfo CreateItem =
        AccessTools.Method(OutputType, "Create");
    private static readonly MethodInfo SpawnItem = AccessTools.Method(
        typeof(LootRoller), "SpawnNormalItem");

    internal static List<GameObject> Objects(object output) =>
        (List<GameObject>)ObjectItems.GetValue(output);

    internal static IEnumerable<ItemDrop.ItemData> Items(object output)
    {
        // Destroyed or null objects and objects without an ItemDrop are skipped, so this can yield
        // fewer items than Count reports.
        var objects = Objects(output);
        return objects == null
            ? (List<ItemDrop.ItemData>)InventoryItems.GetValue(output)
            : objects.Where(item => item)
                .Select(item => item.GetComponent<ItemDrop>()?.m_itemData)
                .Where(item => item != null);
    }

    /// <summary>
    /// Follows the same fallback as Items, but counts raw object entries, including destroyed ones.
    /// </summary>
    internal static int Count(object output) =>
        Objects(output)?.Count ??
        ((List<ItemDrop.ItemData>)InventoryItems.GetValue(output)).Count;

    /// <summary>
    /// Builds an object-backed output, with the item list passed as null.
    /// </summary>
    internal static object ForObjects(List<GameObject> objects) =>
        Constructor.Invoke(new object[] { objects, null });

    internal static ItemDrop.ItemData Create(object output,
        GameObject prefab, Vector3 position, out ItemDrop drop)
    {
        // The third slot receives Create's out parameter. Reflection writes it back into the
        // array, so it is read only after Invoke.
        var arguments = new object[] { prefab, position, null };
        var item = (ItemDrop.ItemData)CreateItem.Invoke(output, arguments);
        drop = (ItemDrop)arguments[2];
        return item;
    }

    internal static void Spawn(LootDrop loot, string name, Vector3 position,
        float luck, object output) =>
        SpawnItem.Invoke(null, new[] { loot, name, position, luck, output });
}
