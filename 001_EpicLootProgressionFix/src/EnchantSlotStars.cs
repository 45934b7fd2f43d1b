/*
 * A Harmony postfix on EpicLoot's API.ApplyMagicItemBackground that adds or updates an
 * EnchantSlotStarLabel on inventory-grid slots, giving it the item's best enchant tier.
 */
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Shows an item's best enchant tier as a label on its inventory slot. Reading
// ApplyMagicItemBackground's own inputs keeps the label in step with the frame the game settles on.
//
// A label is added only for an item with a tier; once a slot has one it is told the tier on every
// call, so a slot that recycles to another kind of item is updated before it is shown.
[HarmonyPatch(typeof(API), nameof(API.ApplyMagicItemBackground))]
internal static class EnchantSlotStars
{
    private static void Postfix(GameObject slotRoot, ItemDrop.ItemData item, bool inventoryGrid)
    {
        if (!inventoryGrid || !slotRoot || item == null) return;
        // Runes always count as tier 0, so they never create a label, and an existing label is
        // passed 0.
        int tier = RuneStacks.IsRune(item) ? 0 : item.GetMagicItem()?.GetBestTier() ?? 0;

        if (!slotRoot.TryGetComponent(out EnchantSlotStarLabel star))
        {
            if (tier == 0) return;
            star = slotRoot.AddComponent<EnchantSlotStarLabel>();
        }

        star.Want(tier);
    }
}
