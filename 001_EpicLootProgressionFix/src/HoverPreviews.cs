/*
 * Get caches hover results under the target's instance ID and a caller-given kind. An entry is
 * reused while the inventory change counter, the ZDO data revision and the caller's state all
 * match, and it is younger than 0.25 real seconds. Computing marks a compute in progress and is
 * restored in a finally, so nested calls keep the outer value. Inventory changes bump the counter,
 * and setting a different local player clears the cache.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Caches hover results per object for a short time. An entry goes stale when
// an inventory changes, the object's data revision changes or its state differs.
[HarmonyPatch]
internal static class HoverPreviews
{
    internal const float RefreshSeconds = 0.25f;

    private sealed class Entry
    {
        internal object Value;
        internal float Made;
        internal int Inventories;
        internal int State;
        internal uint Data;
    }

    private static readonly Dictionary<(int, int), Entry> Entries = [];
    private static readonly List<(int, int)> Stale = [];

    internal static bool Computing { get; private set; }

    // Counts changes to inventories that have listeners.
    private static int inventories;

    internal static int Inventories => inventories;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    private static void InventoryChanged(Inventory __instance)
    {
        // Inventories without listeners do not change the counter.
        if (__instance.m_onChanged != null)
        {
            ++inventories;
        }
    }

    internal static T Get<T>(Component target, int kind, int state, Func<T> compute) where T : class
    {
        ZNetView view = target.GetComponentInParent<ZNetView>();
        // Without a valid view the data revision counts as 0.
        uint data = view && view.IsValid() ? view.GetZDO().DataRevision : 0;
        (int, int) key = (target.GetInstanceID(), kind);

        float now = Time.realtimeSinceStartup;
        if (Entries.TryGetValue(key, out Entry hit)
            && hit.Inventories == inventories
            && hit.Data == data
            && hit.State == state
            && now - hit.Made < RefreshSeconds
            && now >= hit.Made)
        {
            return (T)hit.Value;
        }

        // Pruning runs only at 32 or more entries; the cache can stay above that when none is
        // stale.
        if (Entries.Count >= 32)
        {
            Prune(now);
        }

        // Saved for nested Get calls made inside compute.
        bool outer = Computing;
        Computing = true;
        T value;
        try
        {
            value = compute();
        }
        finally
        {
            Computing = outer;
        }

        // Null results are cached as well; if compute throws, nothing is stored.
        Entries[key] = new Entry { Value = value, Made = now, Inventories = inventories, Data = data, State = state };
        return value;
    }

    // Drops entries that are too old or stamped later than now.
    private static void Prune(float now)
    {
        // Keys are gathered first because the dictionary cannot change while it is being
        // enumerated.
        Stale.Clear();
        foreach (KeyValuePair<(int, int), Entry> entry in Entries)
        {
            if (now - entry.Value.Made >= RefreshSeconds || now < entry.Value.Made)
            {
                Stale.Add(entry.Key);
            }
        }

        foreach ((int, int) key in Stale)
        {
            Entries.Remove(key);
        }
    }

    /// <summary>
    /// Four flags in bits 0 to 3, so Flags(true, false, true) is 5; With puts the rounded radius
    /// times 100 from bit 4 up, so 2.5 becomes 250 &lt;&lt; 4 = 4000, giving 4005.
    /// </summary>
    internal static int Flags(bool first, bool second = false, bool third = false, bool fourth = false) =>
        (first ? 1 : 0) | (second ? 2 : 0) | (third ? 4 : 0) | (fourth ? 8 : 0);

    // Folds a radius into the state flags.
    internal static int With(int flags, float radius) => flags | (Mathf.RoundToInt(radius * 100) << 4);

    // Data revisions restart with each session, so the cache is dropped when a
    // different local player is set.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    private static void ResetForNewPlayer(Player __instance)
    {
        // Setting the same player again keeps the cache.
        if (Player.m_localPlayer != __instance)
        {
            Entries.Clear();
        }
    }
}
