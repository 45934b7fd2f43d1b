/*
 * Reads nearby storage by reflection through another loaded assembly's container API and caches
 * what it finds for the current frame. Initialize must run first to bind the query, inventory,
 * name and item-count methods. Around then lists the containers near a component, and Of and Count
 * answer per-item questions about one of them. Every cache is dropped when the frame number or
 * HoverPreviews.Inventories changes, so callers in one frame share one sweep per container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class FrameChests
{
    /// <summary>
    /// Totals for one prefab in one container: All counts every stack, Unprotected skips items
    /// FavoriteProtection reports as favorites in storage, and First/FirstUnprotected hold the
    /// first matching item of each kind in GetAllItems order.
    /// </summary>
    internal sealed class Stacks
    {
        internal ItemDrop.ItemData First;
        internal ItemDrop.ItemData FirstUnprotected;
        internal int All;
        internal int Unprotected;
    }

    internal sealed class Contents
    {
        /// <summary>
        /// A null value here records a prefab that was looked up and not found, so Of returns it
        /// without rescanning.
        /// </summary>
        internal readonly Dictionary<string, Stacks> Prefabs = new();
        internal readonly Dictionary<string, int> Asked = new();
    }

    internal sealed class Chest
    {
        /// <summary>
        /// The reflected wrapper object, used for the exact-type check in Count and as the target
        /// of reflective calls.
        /// </summary>
        internal object Source;
        internal Inventory Inventory;
        internal string Name;
        internal Contents Read;
    }

    private static MethodInfo query, inventory, name, count;
    private static Type ordinary;
    private static Func<bool> prevented;
    private static Func<float> range;
    /// <summary>
    /// Which frame and inventory revision the caches belong to; -1 makes the first call always
    /// clear them.
    /// </summary>
    private static int frame = -1, revision;

    /// <summary>
    /// Keyed by exact origin position and range, so repeated calls from the same spot in one frame
    /// reuse the same array.
    /// </summary>
    private static readonly Dictionary<(Vector3 Origin, float Range), Chest[]> Lists = new();
    private static readonly Dictionary<object, (string Name, Contents Read)> Known = new();

    internal static void Initialize(Assembly crafty, Func<float> supplyRange)
    {
        Type functions = crafty.GetType("AzuCraftyBoxes.Util.Functions.Boxes", true);
        Type interfaceType = crafty.GetType("AzuCraftyBoxes.IContainers.IContainer", true);
        // The generic query is closed over Component so it can be invoked with a Component origin
        // and the range.
        query = AccessTools.Method(AccessTools.Inner(functions, "QueryFrame"),
            "Get").MakeGenericMethod(typeof(Component));
        inventory = AccessTools.Method(interfaceType, "GetInventory");
        name = AccessTools.Method(interfaceType, "GetPrefabName");
        count = AccessTools.Method(interfaceType, "ItemCount");
        ordinary = crafty.GetType("AzuCraftyBoxes.IContainers.VanillaContainer", true);
        prevented = AccessTools.MethodDelegate<Func<bool>>(AccessTools.Method(
            crafty.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true), "ShouldPrevent"));
        range = supplyRange;
        // A missing type already throws through GetType(..., true), so only the method lookups are
        // checked here.
        if (query is null || inventory is null || name is null || count is null)
        {
            throw new InvalidOperationException("AzuCraftyBoxes' container reads changed.");
        }
    }

    internal static bool Ready => query is not null;

    internal static Chest[] Around(Component origin)
    {
        if (query is null || prevented())
        {
            return Array.Empty<Chest>();
        }

        // Example: two calls in frame 100 share both caches, while a call in frame 101, or after
        // HoverPreviews.Inventories changes, clears them first.
        if (frame != Time.frameCount || revision != HoverPreviews.Inventories)
        {
            Lists.Clear();
            Known.Clear();
            frame = Time.frameCount;
            revision = HoverPreviews.Inventories;
        }

        float supply = range();
        // A null or destroyed origin is false under Unity's bool conversion and falls back to the
        // world origin as the cache key.
        Vector3 point = origin ? origin.transform.position : Vector3.zero;
        if (Lists.TryGetValue((point, supply), out Chest[] chests))
        {
            return chests;
        }

        List<Chest> built = new();
        foreach (object source in (System.Collections.IEnumerable)query.Invoke(null,
            new object[] { origin, supply }))
        {
            // AzuCraftyBoxes builds a new VanillaContainer wrapper for every actual
            // chest every time anything asks. Used inventories are the stable identity.
            Inventory backing = (Inventory)inventory.Invoke(source, null);
            // Wrappers without an inventory are keyed by the wrapper object itself, so they share
            // a cache with no other wrapper.
            object key = backing ?? source;
            if (!Known.TryGetValue(key, out var known))
            {
                Known[key] = known = ((string)name.Invoke(source, null), new Contents());
            }

            // Each Chest is new, but wrappers over the same inventory share one Read, so a sweep
            // done for one serves the others.
            built.Add(new Chest { Source = source, Inventory = backing, Name = known.Name, Read = known.Read });
        }

        return Lists[(point, supply)] = built.ToArray();
    }

    // One sweep per container, not one per enchanted recipe material.
    internal static Stacks Of(Chest chest, string prefab)
    {
        // A container without a backing inventory has nothing to sweep and reports null, the same
        // as "not found".
        if (chest.Inventory is null)
        {
            return null;
        }

        if (chest.Read.Prefabs.TryGetValue(prefab, out Stacks cached))
        {
            return cached;
        }

        Stacks result = null;
        foreach (ItemDrop.ItemData item in chest.Inventory.GetAllItems())
        {
            // Items are matched by drop prefab name, so items without shared data or a drop prefab
            // never count.
            if (item?.m_shared is null || !item.m_dropPrefab || item.m_dropPrefab.name != prefab)
            {
                continue;
            }

            result ??= new Stacks();
            result.First ??= item;
            result.All += item.m_stack;
            if (!FavoriteProtection.IsFavoriteInStorage(item))
            {
                result.FirstUnprotected ??= item;
                result.Unprotected += item.m_stack;
            }
        }

        // Stored even when null, so a miss is cached too.
        return chest.Read.Prefabs[prefab] = result;
    }

    internal static int Count(Chest chest, string shared)
    {
        if (chest.Read.Asked.TryGetValue(shared, out int cached))
        {
            return cached;
        }

        int result;
        // Only the exact VanillaContainer type is counted directly. It counts stacks with a
        // matching shared name whose world level is at least the current one: at world level 2, a
        // stack of 5 at level 1 is skipped and a stack of 3 at level 2 adds 3.
        if (chest.Inventory is not null && chest.Source.GetType() == ordinary)
        {
            result = 0;
            foreach (ItemDrop.ItemData item in chest.Inventory.GetAllItems())
            {
                if (item?.m_shared is not null && item.m_shared.m_name == shared &&
                    item.m_worldLevel >= Game.m_worldLevel)
                {
                    result += item.m_stack;
                }
            }
        }
        else
        {
            // Its own wrappers can have their own cache semantics, but they are cached here too.
            result = (int)count.Invoke(chest.Source, new object[] { shared });
        }

        return chest.Read.Asked[shared] = result;
    }
}
