/*
 * After Indestructible syncs an item, a broken item whose original data used durability is
 * reverted to that data, so it can be repaired.
 */
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

// A broken item that originally used durability gets its original data back, so it can be repaired.
[HarmonyPatch(typeof(Indestructible), nameof(Indestructible.Sync))]
internal static class BrokenIndestructibleItems
{
    private static void Postfix(ItemDrop.ItemData item)
    {
        if (item is not null && item.m_durability <= 0 &&
            Indestructible.OriginallyUsesDurability(item))
        {
            Indestructible.Revert(item);
        }
    }
}
