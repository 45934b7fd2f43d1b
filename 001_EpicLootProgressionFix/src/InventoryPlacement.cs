/*
 * A prefix on Inventory.FindEmptySlot overwrites the topFirst argument before the original runs,
 * so every caller's choice is ignored.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Makes every empty-slot search in an inventory scan from the top, so new
/// items go into the first free slot from the top instead of the bottom.
/// Items that merge into an existing stack are unaffected.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
internal static class InventoryPlacement
{
    private static void Prefix(ref bool topFirst)
    {
        topFirst = true;
    }
}
