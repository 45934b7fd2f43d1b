/*
 * Postfix on EpicLoot's hotbar icon update: finds the slot's icon and amount children and passes
 * them, with the item, to RuneIconLabels.Draw.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.HotkeyBar_UpdateIcons_Patch), "UpdateIcons")]
internal static class RuneHotbarLabels
{
    /// <summary>
    /// The element type is a private type nested in HotkeyBar, so the field is read through an
    /// object-typed accessor.
    /// </summary>
    private static readonly AccessTools.FieldRef<object, GameObject> Slot = AccessTools.FieldRefAccess<object, GameObject>(AccessTools.Field(AccessTools.Inner(typeof(HotkeyBar), "ElementData"), "m_go"));

    private static void Postfix(object element, ItemDrop.ItemData itemData)
    {
        Transform slot = Slot(element).transform;
        RuneIconLabels.Draw(slot.Find("icon").GetComponent<Image>(), itemData, RuneIconLabels.FontTemplate, slot.Find("amount").GetComponent<TMP_Text>(), null, true, true, true);
    }
}
