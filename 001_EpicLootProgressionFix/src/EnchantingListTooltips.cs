/*
 * Prefix on EpicLoot's SetItemTooltip. While Deferring is set, it blanks topic and text and skips
 * the original. Items rejected by IsAllowedMagicItemType get the game's own name and tooltip
 * instead. All other items run the original unchanged.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// Items that can't be made magic get the game's stock tooltip instead of EpicLoot's. While
/// EnchantingTooltipDetails defers, the tooltip is left empty.
/// </summary>
[HarmonyPatch(typeof(EpicLoot.CraftingV2.EnchantingUIController), nameof(EpicLoot.CraftingV2.EnchantingUIController.SetItemTooltip))]
internal static class EnchantingListTooltips
{
    static bool Prefix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (EnchantingTooltipDetails.Deferring)
        {
            tooltip.m_topic = tooltip.m_text = "";
            return false;
        }
        if (EpicLoot.EpicLoot.IsAllowedMagicItemType(item)) return true;
        tooltip.Set(item.GetDisplayName(), item.GetTooltip());
        return false;
    }
}
