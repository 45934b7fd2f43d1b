/*
 * Keeps the sacrifice list to unfavorited items in the player's inventory, and checks the chosen
 * items again when the sacrifice runs, as PersonalDisenchantList and RecheckDisenchantSelection do
 * for disenchanting. Before the plugin is ready the list is empty and every sacrifice is blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EnchantingUIController), "GetSacrificeItems")]
internal static class PersonalSacrificeList
{
    private static void Postfix(List<InventoryItemListElement> __result)
    {
        if (!Plugin.Ready) __result?.Clear();
        else __result?.RemoveAll(entry => entry == null || !FavoriteProtection.CanSacrifice(entry.GetItem()));
    }
}

[HarmonyPatch(typeof(SacrificeUI), nameof(SacrificeUI.DoMainAction))]
internal static class RecheckSacrificeSelection
{
    private static readonly Action<SacrificeUI> Refresh =
        AccessTools.MethodDelegate<Action<SacrificeUI>>(AccessTools.Method(typeof(SacrificeUI), "RefreshAvailableItems"));

    // Every selected item must still pass; one that fails cancels the whole sacrifice.
    private static bool Prefix(SacrificeUI __instance)
    {
        if (Plugin.Ready && __instance.AvailableItems.GetSelectedItems<InventoryItemListElement>()
            .All(selected => FavoriteProtection.CanSacrifice(selected.Item1.GetItem())))
            return true;
        FavoriteProtection.CancelSelection(__instance, () => Refresh(__instance),
            Plugin.Ready ? "Sacrifice cancelled: an item is no longer in your inventory, or it is favorited."
                : "Sacrifice blocked: EpicLoot Progression Fix did not initialize. Fix the mod installation first.");
        return false;
    }
}
