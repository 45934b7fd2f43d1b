/*
 * Removes the last option from the enchanting sacrifice category dropdown once the panel is built.
 * It does so only when the dropdown has exactly as many options as the SacrificeCategoryOptions
 * array and that array's last value reads TableStorage.
 */
using HarmonyLib;
using TMPro;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot_UnityLib.SacrificeUI), "CreateSacrificeCategoryPanel")]
internal static class CarriedSacrificeCategories
{
    private static void Postfix(TMP_Dropdown ____sacrificeCategory)
    {
        var tableStorage = Categories.Length - 1;

        // Any mismatch means the options no longer line up with the array, so removing by index
        // could drop the wrong entry.
        if (____sacrificeCategory == null
            || ____sacrificeCategory.options.Count != Categories.Length
            || Categories.GetValue(tableStorage).ToString() != "TableStorage")
        {
            return;
        }

        ____sacrificeCategory.options.RemoveAt(tableStorage);
        ____sacrificeCategory.RefreshShownValue();
    }

    private static readonly System.Array Categories =
        (System.Array)AccessTools.Field(typeof(EpicLoot.CraftingV2.EnchantingUIController), "SacrificeCategoryOptions")
            .GetValue(null);
}
