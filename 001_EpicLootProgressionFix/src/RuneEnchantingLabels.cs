/*
 * After an enchanting-list row receives its item, draws the rune label on the row's icon, using
 * the shared font template and no count label.
 */
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.SetItem))]
internal static class RuneEnchantingLabels
{
    private static void Postfix(MultiSelectItemListElement __instance)
    {
        Image icon = __instance.ItemIcon;
        ItemDrop.ItemData item = __instance.GetListElement()?.GetItem();
        TMPro.TMP_Text font = RuneIconLabels.FontTemplate;
        // Rows without a name label get the overlay form.
        bool overlay = __instance.ItemName == null;
        RuneIconLabels.Draw(icon, item, font, null, null, true, false, overlay);
    }
}
