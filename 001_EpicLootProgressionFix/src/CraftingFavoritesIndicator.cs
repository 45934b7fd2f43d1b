/*
 * Activates only when the companion crafting plugin is loaded, and reads its favorites-only flag
 * and star button by reflection. Postfixes on the plugin's favorites toggle and its filter-row
 * builder keep the star's Glow child in step with the flag. ConfigureButton runs each time the row
 * is built: it enables the star, attaches a click listener and shows the current state.
 * RefreshIndicator reads the flag and shows or hides Glow.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>Gives AAA_Crafting's favorite star an actual enabled/disabled visual state.</summary>
internal static class CraftingFavoritesIndicator {
  private static AccessTools.FieldRef<bool> favoritesOnly;
  private static AccessTools.FieldRef<Button> favoritesButton;

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
    // Without the plugin nothing is patched, so neither postfix can run while the two field
    // references are still unset.
    if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var loaded)) return;

    var type = loaded.Instance.GetType().Assembly.GetType("AzuAntiArthriticCrafting.RecipeTracking.Favoriting.FavoriteManager", throwOnError: true);
    favoritesOnly = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(type, "favoritesOnly"));
    favoritesButton = AccessTools.StaticFieldRefAccess<Button>(AccessTools.Field(type, "favoritingTogglingButton"));

    harmony.Patch(AccessTools.Method(type, "ToggleFavoritesOnlyMode", Type.EmptyTypes),
      postfix: new HarmonyMethod(typeof(CraftingFavoritesIndicator), nameof(RefreshIndicator)));
    harmony.Patch(AccessTools.Method(type, "BuildRightFilterRow", new[] { typeof(InventoryGui) }),
      postfix: new HarmonyMethod(typeof(CraftingFavoritesIndicator), nameof(ConfigureButton)));
    log.LogInfo("AAA_Crafting's favorites star highlights the actual filter state for clicks and keyboard shortcuts.");
  }

  private static void ConfigureButton() {
    var button = favoritesButton.Invoke();
    if (button == null) return;
    button.interactable = true;
    // Removing before adding keeps a single listener even when the row is rebuilt several times.
    button.onClick.RemoveListener(RefreshIndicator);
    button.onClick.AddListener(RefreshIndicator);
    RefreshIndicator();
  }

  private static void RefreshIndicator() {
    var button = favoritesButton.Invoke();
    if (button == null) return;
    var glow = button.transform.Find("Glow");
    if (glow != null) glow.gameObject.SetActive(favoritesOnly.Invoke());
  }
}
