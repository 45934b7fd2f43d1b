using HarmonyLib;

namespace EpicLootProgressionFix;

// EpicLoot's hotbar updater receives the exact item of each slot, so rune labels are drawn
// here for the slot being updated.
[HarmonyPatch(typeof(EpicLoot.HotkeyBar_UpdateIcons_Patch), nameof(EpicLoot.HotkeyBar_UpdateIcons_Patch.UpdateIcons))]
internal static class RuneHotbarLabels
{
    static void Postfix(object element, ItemDrop.ItemData itemData)
    {
        var slot = Slot(element).transform;
        RuneIconLabels.Draw(slot.Find("icon").GetComponent<UnityEngine.UI.Image>(), itemData, RuneIconLabels.FontTemplate,
            slot.Find("amount").GetComponent<TMPro.TMP_Text>(), applyRuneTint: true);
    }

    private static readonly AccessTools.FieldRef<object, UnityEngine.GameObject> Slot =
        AccessTools.FieldRefAccess<object, UnityEngine.GameObject>(AccessTools.Field(AccessTools.Inner(typeof(HotkeyBar), "ElementData"), "m_go"));
}

// Rune icons in the enchanting selection lists get the same labels.
[HarmonyPatch(typeof(EpicLoot_UnityLib.MultiSelectItemListElement), nameof(EpicLoot_UnityLib.MultiSelectItemListElement.SetItem))]
internal static class RuneEnchantingLabels
{
    static void Postfix(EpicLoot_UnityLib.MultiSelectItemListElement __instance)
    {
        RuneIconLabels.Draw(__instance.ItemIcon, __instance.GetListElement()?.GetItem(),
            RuneIconLabels.FontTemplate, applyRuneTint: true);
    }
}
