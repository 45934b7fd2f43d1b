/*
 * Adds an "Uncrafted only" button to the companion plugin's filter row. While it is on, the craft
 * tab lists only tracked recipes whose item this character has not unlocked. Toggle flips the
 * shared uncraftedOnly flag and asks the plugin to rebuild the list. Filter runs before
 * UpdateRecipeList and records whether the list holds any tracked recipe, and Refresh uses that to
 * show or hide the button. FinishedCraft rebuilds the list once a craft unlocks its item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class CraftingUncraftedFilter {
  private static AccessTools.FieldRef<RectTransform> filterRow;
  private static MethodInfo createButton, filterChanged;
  private static Button button;
  private static bool uncraftedOnly, stationTracked;

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
    if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var loaded)) return;
    var assembly = loaded.Instance.GetType().Assembly;
    var favorites = assembly.GetType("AzuAntiArthriticCrafting.RecipeTracking.Favoriting.FavoriteManager", true);
    filterRow = AccessTools.StaticFieldRefAccess<RectTransform>(AccessTools.Field(favorites, "_rightFilterRow"));
    createButton = AccessTools.Method(favorites, "CreateIconMiniButton");
    filterChanged = AccessTools.Method(assembly.GetType("AzuAntiArthriticCrafting.Utilities.Utilities", true), "OnFilterChanged");
    // AccessTools.Method returns null for a missing method, so this check fails at startup rather
    // than on a later click.
    if (createButton == null || filterChanged == null)
      throw new InvalidOperationException("AAA_Crafting's filter buttons moved.");

    harmony.Patch(AccessTools.Method(favorites, "BuildRightFilterRow", new[] { typeof(InventoryGui) }),
      postfix: new(typeof(CraftingUncraftedFilter), nameof(Create)));
    harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"),
      prefix: new(typeof(CraftingUncraftedFilter), nameof(Filter)) { priority = 800, before = ["Azumatt.AzuAntiArthriticCrafting"] });
    harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"),
      postfix: new(typeof(CraftingUncraftedFilter), nameof(Refresh)));
    harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
      postfix: new(typeof(CraftingUncraftedFilter), nameof(FinishedCraft)) { priority = Priority.Last });
    log.LogInfo("The crafting filter row can show only recipes this character hasn't crafted yet.");
  }

  private static void Create(InventoryGui __0) {
    // Unity's null check treats a destroyed button as null, so a rebuilt row gets a new button
    // while a live one is kept.
    if (button != null) return;
    button = (Button)createButton.Invoke(null, new object[] {
      __0, filterRow.Invoke(), "UncraftedOnly", CraftedAnvil.OutlineSprite, "Uncrafted recipes.",
      "Uncrafted only", false, (UnityEngine.Events.UnityAction)Toggle, false});
    button.interactable = true;
    button.transform.SetSiblingIndex(1);
    // Clearing every listener before adding Toggle leaves exactly one handler, whatever the
    // factory attached.
    button.onClick.RemoveAllListeners();
    button.onClick.AddListener(Toggle);
    Refresh(__0);
  }

  private static void Toggle() {
    uncraftedOnly = !uncraftedOnly;
    filterChanged.Invoke(null, null);
    Refresh(InventoryGui.instance);
  }

  private static void Refresh(InventoryGui __instance) {
    if (button == null) return;
    // stationTracked comes from the last Filter pass, so the button shows only if the current list
    // held a tracked recipe.
    var visible = __instance.InCraftTab() && Eligibility.CraftingMode && stationTracked;
    if (button.gameObject.activeSelf != visible) button.gameObject.SetActive(visible);
    var glow = button.transform.Find("Glow");
    if (glow != null && glow.gameObject.activeSelf != uncraftedOnly) glow.gameObject.SetActive(uncraftedOnly);
  }

  private static void Filter(InventoryGui __instance, ref List<Recipe> recipes) {
    if (!__instance.InCraftTab() || !Eligibility.CraftingMode) return;
    stationTracked = recipes.Any(CraftedAnvil.Tracked);
    // When the filter is off, or no tracked recipe is listed, the list passes through unchanged.
    // Example: three recipes, one untracked and one already unlocked, leave one.
    if (!uncraftedOnly || !stationTracked) return;
    recipes = [.. recipes.Where(recipe =>
      CraftedAnvil.Tracked(recipe) && !CraftingHistory.IsUnlocked(recipe.m_item.gameObject.name))];
  }

  private static void FinishedCraft(InventoryGui __instance, Recipe ___m_craftRecipe,
      ItemDrop.ItemData ___m_craftUpgradeItem) {
    // Only a new craft with no upgrade item, of a tracked recipe whose item is now unlocked,
    // triggers action. Queued crafts stop and the list is rebuilt so that recipe drops out.
    if (!uncraftedOnly || !__instance.InCraftTab() || !Eligibility.CraftingMode ||
        ___m_craftUpgradeItem != null || !CraftedAnvil.Tracked(___m_craftRecipe) ||
        !CraftingHistory.IsUnlocked(___m_craftRecipe.m_item.gameObject.name)) return;
    CraftingAmountReset.StopQueuedCrafts();
    filterChanged.Invoke(null, null);
  }
}
