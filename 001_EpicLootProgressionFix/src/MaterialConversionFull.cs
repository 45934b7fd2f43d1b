/*
 * Two patches on the EpicLoot conversion panel. While Control is held, clicking a recipe in the
 * available list selects the largest quantity the inventory can pay for, and skips the normal
 * click. If that amount is already selected, the click clears it instead. Each time the panel is
 * enabled, the list is switched to multiselect and its select-all toggle is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.OnClicked))]
internal static class MaterialConversionMaxQuantity
{
    private static bool Prefix(MultiSelectItemListElement __instance, bool ____locked)
    {
        // Without Control, the original click handler runs unchanged. It also runs unchanged when
        // the element is outside the panel's available list or isn't a conversion recipe.
        if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true)) return true;
        var panel = __instance.GetComponentInParent<ConvertUI>();
        if (panel == null ||
            !__instance.transform.IsChildOf(panel.AvailableItems.ListContainer) ||
            __instance.GetListElement() is not ConversionRecipeUnity recipe) return true;
        if (____locked || __instance.ReadOnly) return false;
        // Materials already claimed by the other selected recipes are summed by item name, so this
        // recipe's maximum counts only what is left.
        var pendingCost = ConvertUI.GetConversionCost(
            panel.AvailableItems.GetSelectedItems<ConversionRecipeUnity>()
                .Where(selected => panel.AvailableItems.Multiselect && !ReferenceEquals(selected.Item1, recipe)).ToList())
            .GroupBy(cost => cost.Item.m_shared.m_name)
            .ToDictionary(group => group.Key, group => group.Sum(cost => cost.Item.m_stack));
        var oneConversion = new List<Tuple<ConversionRecipeUnity, int>> { Tuple.Create(recipe, 1) };
        int maximum = 999;
        foreach (var cost in ConvertUI.GetConversionCost(oneConversion))
        {
            var item = cost.Item;
            // Zero-sized costs are skipped, which also avoids dividing by zero.
            if (item.m_stack <= 0) continue;
            pendingCost.TryGetValue(item.m_shared.m_name, out int reserved);
            int available = Math.Max(0,
                InventoryManagement.Instance.CountItem(item) - reserved);
            // Example: 25 in the inventory, 7 reserved and a cost of 4 give 18 / 4 = 4. The
            // smallest ratio over all cost items wins, capped at 999.
            maximum = Math.Min(maximum, available / item.m_stack);
        }
        __instance.SelectQuantity(__instance.GetSelectedQuantity() == maximum ? 0 : maximum, false);
        return false;
    }
}

[HarmonyPatch(typeof(ConvertUI), "OnEnable")]
internal static class MaterialConversionMultiselect
{
    private static void Prefix(ConvertUI __instance)
    {
        var list = __instance.AvailableItems;
        list.Multiselect = true;
        if (list.SelectAllToggle != null) list.SelectAllToggle.gameObject.SetActive(true);
    }
}
