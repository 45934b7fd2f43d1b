using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

// Inventory grids redraw their rune labels after every update, after Better UI has run.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui), new[] { typeof(Player), typeof(ItemDrop.ItemData) })]
internal static class RuneInventoryLabels
{
    [HarmonyAfter("MK_BetterUI")]
    static void Postfix(InventoryGrid __instance)
    {
        var inventory = __instance.GetInventory();
        foreach (var element in Elements(__instance))
        {
            var item = element.m_used ? inventory.GetItemAt(element.Position.x, element.Position.y) : null;
            RuneIconLabels.Draw(element.m_icon, item, element.m_amount, element.m_amount);
        }
    }

    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
}

// The dragged item's icon gets the same labels as an inventory slot, using the dragged amount.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateItemDrag))]
internal static class RuneDraggedLabels
{
    static void Postfix(GameObject ___m_dragGo, ItemDrop.ItemData ___m_dragItem, int ___m_dragAmount)
    {
        if (___m_dragGo != null)
            RuneIconLabels.Draw(___m_dragGo.transform.Find("icon").GetComponent<Image>(), ___m_dragItem,
                RuneIconLabels.FontTemplate, ___m_dragGo.transform.Find("amount").GetComponent<TMPro.TMP_Text>(),
                ___m_dragAmount, applyRuneTint: true);
    }
}
