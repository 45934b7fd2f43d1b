/*
 * Filters the Epic Loot enchanting-table lists and checks the chosen item again when the main
 * action runs. Postfixes drop rows whose item fails FavoriteProtection's inventory or sacrifice
 * check. DoMainAction prefixes read the selection again, and on failure pass a list refresh and a
 * message to FavoriteProtection.CancelSelection and skip the action. Disenchanting and rune
 * extraction also need Plugin.Ready, while enchanting checks only that the item is in the
 * inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Drops item rows that are no longer in the player's inventory from the enchanting table lists.
/// </summary>
[HarmonyPatch]
internal static class PersonalItemLists
{
    /// <summary>
    /// Any missing method throws, so the class never patches only some of the lists.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] { "GetAugmentableItems", "GetEnchantableItems",
            "GetRuneEtchItems", "GetApplyableRunesforItem",
            "GetRuneSetEtchItems", "GetApplyableSetRunesForItem"
        }.Select(name => AccessTools.Method(typeof(EnchantingUIController), name)
            ?? throw new MissingMethodException(nameof(EnchantingUIController), name));

    /// <summary>
    /// Null rows are removed as well, and a null list is left as it is.
    /// </summary>
    private static void Postfix(List<InventoryItemListElement> __result)
        => __result?.RemoveAll(entry => entry == null || !FavoriteProtection.InInventory(entry.GetItem()));
}

[HarmonyPatch(typeof(EnchantingUIController), "GetDisenchantItems")]
internal static class PersonalDisenchantList
{
    private static void Postfix(List<InventoryItemListElement> __result)
    {
        // Before the plugin is ready, the list is emptied so nothing is offered for disenchanting.
        if (!Plugin.Ready) __result?.Clear();
        else __result?.RemoveAll(entry => entry == null || !FavoriteProtection.CanSacrifice(entry.GetItem()));
    }
}

[HarmonyPatch(typeof(DisenchantUI), nameof(DisenchantUI.DoMainAction))]
internal static class RecheckDisenchantSelection
{
    /// <summary>
    /// Delegate to the instance method RefreshAvailableItems, called with the UI as its first
    /// argument.
    /// </summary>
    private static readonly Action<DisenchantUI> Refresh =
        AccessTools.MethodDelegate<Action<DisenchantUI>>(
            AccessTools.Method(typeof(DisenchantUI), "RefreshAvailableItems"));
    private static bool Prefix(DisenchantUI __instance)
    {
        // Only a single selected row is checked.
        ItemDrop.ItemData item = __instance.AvailableItems
            .GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
        if (Plugin.Ready && FavoriteProtection.CanSacrifice(item)) return true;

        FavoriteProtection.CancelSelection(__instance, () => Refresh(__instance),
            Plugin.Ready ? "Disenchanting cancelled: the item is no longer in your inventory, or it is favorited."
                : "Disenchanting blocked: EpicLoot Progression Fix did not initialize. Fix the mod installation first.");
        // Returning false skips the disenchant action.
        return false;
    }
}

[HarmonyPatch(typeof(EnchantUI), nameof(EnchantUI.DoMainAction))]
internal static class RecheckEnchantSelection
{
    private static readonly Action<EnchantUI> Refresh =
        AccessTools.MethodDelegate<Action<EnchantUI>>(
            AccessTools.Method(typeof(EnchantUI), "RefreshAvailableItems"));
    private static bool Prefix(EnchantUI __instance)
    {
        ItemDrop.ItemData item = __instance.AvailableItems.GetSelectedItems<InventoryItemListElement>()
            .FirstOrDefault()?.Item1.GetItem();
        // An empty selection passes through, and only an item that has left the inventory is
        // cancelled.
        if (item == null || FavoriteProtection.InInventory(item)) return true;
        FavoriteProtection.CancelSelection(__instance, () => Refresh(__instance),
            "Enchanting cancelled: the item is no longer in your inventory.");
        return false;
    }
}

/// <summary>
/// Rune extraction is allowed only once the plugin is ready and the item may be sacrificed.
/// </summary>
internal static class PersonalRunes
{
    /// <summary>
    /// Shares the disenchant rule: the plugin must be ready and the item must pass CanSacrifice.
    /// </summary>
    internal static bool CanExtract(ItemDrop.ItemData item) =>
        Plugin.Ready && FavoriteProtection.CanSacrifice(item);
}
