/*
 * Adds an "Uncrafted only" toggle to AAA_Crafting's right filter row. When on, the craft tab's
 * recipe list is narrowed to magic-capable, non-denied equipment that CraftingHistory does not
 * count as unlocked. The button is created once when AAA_Crafting builds the row; Refresh shows it
 * only in the craft tab in crafting mode and syncs its glow, Toggle flips the filter and calls
 * AAA_Crafting's OnFilterChanged, and FinishedCraft stops queued crafts once a craft unlocks the
 * item so it leaves the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using static InventoryGui;

namespace EpicLootProgressionFix;

static class CraftingUncraftedFilter
{
    static AccessTools.FieldRef<RectTransform> filterRow;
    static System.Reflection.MethodInfo createButton, filterChanged;
    /// <summary>
    /// Created once and reused; Refresh does nothing until it exists.
    /// </summary>
    static Button button;
    static bool uncraftedOnly;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var provider)) return;
        var assembly = provider.Instance.GetType().Assembly;
        var favoriteType = assembly.GetType("AzuAntiArthriticCrafting.RecipeTracking.Favoriting.FavoriteManager", true);
        filterRow = AccessTools.StaticFieldRefAccess<RectTransform>(
            AccessTools.Field(favoriteType, "_rightFilterRow"));
        createButton = AccessTools.Method(favoriteType, "CreateIconMiniButton");
        filterChanged = AccessTools.Method(
            assembly.GetType("AzuAntiArthriticCrafting.Utilities.Utilities", true), "OnFilterChanged");
        if (createButton == null || filterChanged == null) throw new InvalidOperationException("AAA_Crafting's filter buttons moved.");
        harmony.Patch(AccessTools.Method(favoriteType, "BuildRightFilterRow", new[] { typeof(InventoryGui) }),
            postfix: new HarmonyMethod(typeof(CraftingUncraftedFilter), nameof(Create)));
        // Priority 800 and ordering before AAA_Crafting make the list narrowed before AAA_Crafting
        // handles it.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"),
            prefix: new HarmonyMethod(typeof(CraftingUncraftedFilter), nameof(Filter)) { priority = 800, before = new[] { "Azumatt.AzuAntiArthriticCrafting" } });
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"),
            postfix: new HarmonyMethod(typeof(CraftingUncraftedFilter), nameof(Refresh)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
            postfix: new HarmonyMethod(typeof(CraftingUncraftedFilter), nameof(FinishedCraft)) { priority = Priority.Last });
        log.LogInfo("The crafting filter row can show only equipment still locked by this character's crafting history.");
    }

    static void Create(InventoryGui __0)
    {
        if (button != null) return;
        button = (Button)createButton.Invoke(null,
            new object[] { __0, filterRow(), "UncraftedOnly", CraftedAnvil.OutlineSprite,
                "Only equipment still locked by your crafting history. Craft it once to unlock enchanted drops.",
                "Uncrafted only", false, (UnityEngine.Events.UnityAction)Toggle, false });
        button.interactable = true;
        button.transform.SetSiblingIndex(1);
        // Clearing and re-adding leaves Toggle as the only runtime listener, whatever the creation
        // call attached.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(Toggle);
        Refresh(__0);
    }

    static void Toggle()
    {
        uncraftedOnly = !uncraftedOnly;
        filterChanged.Invoke(null, null);
        Refresh(InventoryGui.instance);
    }

    static void Refresh(InventoryGui __instance)
    {
        if (button == null) return;
        // The button hides outside the craft tab or crafting mode, and the Glow child shows
        // whether the filter is on.
        bool visible = __instance.InCraftTab() && Eligibility.CraftingMode;
        if (button.gameObject.activeSelf != visible) button.gameObject.SetActive(visible);
        var glow = button.transform.Find("Glow");
        if (glow != null && glow.gameObject.activeSelf != uncraftedOnly) glow.gameObject.SetActive(uncraftedOnly);
    }

    // Prefix before AAA_Crafting's own recipe list handling.
    static void Filter(InventoryGui __instance, ref List<Recipe> recipes)
    {
        // With the filter off or outside the craft tab or crafting mode, the list passes through
        // unchanged.
        if (!uncraftedOnly || !__instance.InCraftTab() || !Eligibility.CraftingMode) return;
        recipes = recipes.Where(recipe =>
            recipe.m_item != null && EpicLoot.EpicLoot.IsAllowedMagicItemType(recipe.m_item.m_itemData)
            && !LootDenyList.IsDenied(recipe.m_item.gameObject.name)
            && !CraftingHistory.IsUnlocked(recipe.m_item.gameObject.name)).ToList();
    }

    static void FinishedCraft(InventoryGui __instance, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
    {
        // Acts only after a new craft, not an upgrade, whose item is now unlocked, meaning it no
        // longer belongs in the filtered list.
        if (!uncraftedOnly || !__instance.InCraftTab() || !Eligibility.CraftingMode || ___m_craftUpgradeItem != null
            || ___m_craftRecipe == null || !CraftingHistory.IsUnlocked(___m_craftRecipe.m_item.gameObject.name)) return;
        // Queued crafts are stopped and the filter reruns so the just-unlocked recipe drops out.
        CraftingAmountReset.StopQueuedCrafts();
        filterChanged.Invoke(null, null);
    }
}
