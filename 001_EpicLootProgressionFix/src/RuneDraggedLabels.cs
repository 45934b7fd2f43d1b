/*
 * Each frame a dragged item is updated, draws its rune label on the drag icon, using the dragged
 * amount.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
internal static class RuneDraggedLabels
{
    private static void Postfix(GameObject ___m_dragGo, ItemDrop.ItemData ___m_dragItem, int ___m_dragAmount)
    {
        // No drag object means nothing is being dragged.
        if (___m_dragGo == null) return;
        RuneIconLabels.Draw(___m_dragGo.transform.Find("icon").GetComponent<Image>(), ___m_dragItem, RuneIconLabels.FontTemplate, ___m_dragGo.transform.Find("amount").GetComponent<TMP_Text>(), ___m_dragAmount, true, true, true);
    }
}
