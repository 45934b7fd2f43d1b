using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// A broken indestructible item that originally used durability goes back to using it.
/// </summary>
[HarmonyPatch(typeof(Indestructible), nameof(Indestructible.Sync))]
internal static class BrokenIndestructibleItems
{
  private static void Postfix(ItemDrop.ItemData item)
  {
    if (item == null || item.m_durability > 0) return;
    if (Indestructible.OriginallyUsesDurability(item)) Indestructible.Revert(item);
  }
}
