/*
 * Adds a Ctrl-click shortcut to the material conversion list and turns on multiselect for that
 * list when the panel opens. Ordinary clicks, clicks outside the panel's available-items list and
 * rows that are not recipes go to the original handler. For a recipe row the prefix subtracts what
 * the other selected recipes use, finds how many single conversions the remaining stock covers,
 * and selects that number, or zero if it is already selected. Multiselect lets several recipes
 * hold quantities at once, which is why the shortcut has to account for the others.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Ctrl-clicking a recipe row in the material conversion list selects the most conversions the
/// available materials cover, up to 999, after the materials other selected recipes need. A
/// Ctrl-click on a row already at that quantity clears it.
/// </summary>
[HarmonyPatch(typeof(MultiSelectItemListElement), "OnClicked")]
internal static class MaterialConversionMaxQuantity
{
    static bool Prefix(MultiSelectItemListElement __instance, bool ____locked)
    {
        // Without either Ctrl key the click is handled as usual.
        if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true))
            return true;
        ConvertUI panel = __instance.GetComponentInParent<ConvertUI>();
        if (panel == null || !__instance.transform.IsChildOf(panel.AvailableItems.ListContainer))
            return true;
        if (__instance.GetListElement() is not ConversionRecipeUnity recipe)
            return true;
        // A locked or read-only recipe row swallows the Ctrl-click and changes nothing.
        if (____locked || __instance.ReadOnly)
            return false;

        // Materials every other selected recipe needs reduce what this one can take.
        Dictionary<string, int> allocated = ConvertUI.GetConversionCost(panel.AvailableItems
                .GetSelectedItems<ConversionRecipeUnity>()
                .Where(selected => panel.AvailableItems.Multiselect && selected.Item1 != recipe)
                .ToList())
            .GroupBy(cost => cost.Item.m_shared.m_name)
            .ToDictionary(group => group.Key, group => group.Sum(cost => cost.Item.m_stack));

        // The cost of one conversion gives each material's per-unit need.
        var request = new List<Tuple<ConversionRecipeUnity, int>> { Tuple.Create(recipe, 1) };
        int max = 999;
        foreach (InventoryItemListElement cost in ConvertUI.GetConversionCost(request))
        {
            ItemDrop.ItemData item = cost.Item;
            // An entry with no quantity would divide by zero, so it sets no limit.
            if (item.m_stack <= 0)
                continue;
            // held stays zero when no other selected recipe uses this material.
            allocated.TryGetValue(item.m_shared.m_name, out int held);
            int available = System.Math.Max(0, InventoryManagement.Instance.CountItem(item) - held);
            // With 25 of a material, 5 held by other recipes and 4 needed per conversion, the cap
            // is (25 - 5) / 4 = 5; any material that runs short takes the cap to 0.
            max = System.Math.Min(max, available / item.m_stack);
        }
        // A second Ctrl-click at the maximum toggles the row back to zero.
        __instance.SelectQuantity(__instance.GetSelectedQuantity() == max ? 0 : max, false);
        return false;
    }
}

/// <summary>
/// Turns on multiselect for the conversion panel's list and shows its select-all toggle.
/// </summary>
[HarmonyPatch(typeof(ConvertUI), "OnEnable")]
internal static class MaterialConversionMultiselect
{
    static void Prefix(ConvertUI __instance)
    {
        MultiSelectItemList list = __instance.AvailableItems;
        list.Multiselect = true;
        if (list.SelectAllToggle != null)
            list.SelectAllToggle.gameObject.SetActive(true);
    }
}
