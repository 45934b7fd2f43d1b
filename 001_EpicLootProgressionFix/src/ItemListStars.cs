using System.Globalization;
using EpicLoot;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// In the enchanting table's available item list, the item name gets a
    /// single icon for its best magic rarity, placed at the right edge of the
    /// name field when it fits.
    [HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.SetItem))]
    internal static class ItemListStars
    {
        private const float RowEdge = -5f;
        private const float Gap = 8f;

        private static void Postfix(MultiSelectItemListElement __instance)
        {
            var text = __instance.ItemName;
            var item = __instance.GetListElement()?.GetItem();
            if (text == null || item == null || __instance.ReadOnly)
            {
                return;
            }

            // Only rows of a panel's available item list are changed.
            var panel = __instance.GetComponentInParent<EnchantingTableUIPanelBase>();
            if (panel == null || panel.AvailableItems == null || panel.AvailableItems.ElementPrefab == null ||
                !__instance.transform.IsChildOf(panel.AvailableItems.ListContainer))
            {
                return;
            }

            var template = panel.AvailableItems.ElementPrefab.ItemName.rectTransform;
            var margin = template.offsetMax;
            text.rectTransform.offsetMax = item.m_shared.m_maxStackSize == 1
                ? new Vector2(RowEdge, margin.y)
                : margin;

            var icon = MagicEffectRarity.Decorate(
                MagicEffectRarity.GetBestTier(item.GetMagicItem()), "", false)
                .TrimStart();
            if (icon.Length == 0)
            {
                return;
            }

            var name = Localization.instance.Localize(text.text);
            var available = text.rectTransform.rect.width - text.margin.x - text.margin.z;
            var free = available - text.GetPreferredValues(icon).x;
            if (available <= 0f || text.GetPreferredValues(name).x + Gap > free)
            {
                // Too narrow: append the icon after a no-break space.
                text.text = $"{name}\u00A0{icon}";
            }
            else
            {
                var position = (Mathf.Floor(free / available * 1000f) / 10f)
                    .ToString("0.#", CultureInfo.InvariantCulture);
                text.text = $"{name}<pos={position}%>{icon}";
            }

            Localization.instance.RemoveTextFromCache(text);
        }
    }
}
