/*
 * Maps each replacement SharedData that Indestructible installed to the original it stands for, so
 * clones of indestructible items can still be traced back. Postfix records that pairing whenever
 * Indestructible remembers an item, and DeeperCopy records it for each deep clone. Prefix uses the
 * map before Sync so a clone starts from real data. Initialize installs the clone hook only when
 * the multi-user chest plugin is loaded.
 */
using System.Runtime.CompilerServices;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using MultiUserChest;

namespace EpicLootProgressionFix;

// Indestructible swaps in its own shared data and remembers the original per item.
// MultiUserChest's deep clones copy that shared data, so the original is tracked for
// each copy and put back before Indestructible syncs an item it does not remember.
[HarmonyPatch(typeof(Indestructible), nameof(Indestructible.Sync))]
internal static class CopiedIndestructibleItems
{
    /// <summary>
    /// A weak table, so entries vanish with their replacement object; Original returns its input
    /// unchanged when it is null or unknown.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>
        Originals = new();

    internal static ItemDrop.ItemData.SharedData Original(ItemDrop.ItemData.SharedData shared) =>
        shared is not null && Originals.TryGetValue(shared, out var original) ? original : shared;

    /// <summary>
    /// Indestructible's own private item-to-original table, read by reflection once, so lookups
    /// here see its live bookkeeping.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>
        Remembered = (ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>)
            AccessTools.Field(typeof(Indestructible), "originalShared").GetValue(null);

    private static void Prefix(ItemDrop.ItemData item)
    {
        // Example: a clone arrives holding replacement R, Indestructible has no entry for it and
        // Originals maps R to O, so m_shared becomes O before Sync runs.
        if (item?.m_shared is not null && !Remembered.TryGetValue(item, out _) &&
            Originals.TryGetValue(item.m_shared, out ItemDrop.ItemData.SharedData original))
        {
            item.m_shared = original;
        }
    }

    private static void Postfix(ItemDrop.ItemData item)
    {
        // ConditionalWeakTable.Add throws on an existing key, hence the check before adding.
        if (item?.m_shared is not null && Remembered.TryGetValue(item, out var original) &&
            !Originals.TryGetValue(item.m_shared, out _))
        {
            Originals.Add(item.m_shared, original);
        }
    }

    internal static void Initialize(IntegrationPatches patches)
    {
        if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out var chest))
        {
            return;
        }

        patches.Patch(AccessTools.Method(chest.Instance.GetType().Assembly.GetType(
            "MultiUserChest.InventoryHelper", true), "CloneDeeper", new[] { typeof(ItemDrop.ItemData) }),
            postfix: new HarmonyMethod(typeof(CopiedIndestructibleItems), nameof(DeeperCopy)));
    }

    private static void DeeperCopy(ItemDrop.ItemData __0, ItemDrop.ItemData __result)
    {
        // Nothing is recorded when the clone kept the same SharedData or its SharedData is already
        // mapped.
        if (__0?.m_shared is null || __result?.m_shared is null || ReferenceEquals(__result.m_shared, __0.m_shared) ||
            Originals.TryGetValue(__result.m_shared, out _))
        {
            return;
        }

        // The source's original comes from Indestructible or from an earlier copy, so copies of
        // copies still map to the first original.
        if (Remembered.TryGetValue(__0, out var original) || Originals.TryGetValue(__0.m_shared, out original))
        {
            Originals.Add(__result.m_shared, original);
        }
    }
}
