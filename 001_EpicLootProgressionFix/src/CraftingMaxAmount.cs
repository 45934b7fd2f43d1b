/*
 * Activates only when both companion plugins are loaded. It makes the crafting plugin's material
 * count include chest supply, and its Max calculation use each requirement's real cost at the
 * current station. CountMaterial adds the carried count to a per-name chest cache. Recount empties
 * that cache and also runs on every inventory change. RefreshDisplay limits forced redraws to one
 * each half second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Keeps AAA_Crafting's Max count aligned with the crafter's combined supply.</summary>
internal static class CraftingMaxAmount {
  private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
  private static readonly Dictionary<string, int> ChestCounts = [];
  private const float RecountSeconds = 0.5f;
  private static AccessTools.FieldRef<bool> displayChanged;
  private static float countedAt, refreshedAt;

  /// <summary>
  /// This is null when the selected-recipe field is missing, which Initialize rejects.
  /// </summary>
  private static readonly PropertyInfo SelectedRecipe = Selected?.FieldType.GetProperty("Recipe");
  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
    if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var loaded) || !PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out _)) return;
    var actionBar = loaded.Instance.GetType().Assembly;
    var utilities = actionBar.GetType("AzuAntiArthriticCrafting.Utilities.Utilities");
    var authority = actionBar.GetType("AzuAntiArthriticCrafting.MaxCraftAmount");
    var count = AccessTools.Method(utilities, "GetAvailableItems", new[] { typeof(string) });
    var refresh = AccessTools.Method(authority, "Update");
    var display = AccessTools.Field(authority, "InventoryChanged");
    var costs = AccessTools.Method(actionBar.GetType("AzuAntiArthriticCrafting.Patches.AAACraft"), "CalculateMaxCraftAmount");
    // Checking each reflected member's shape makes a changed plugin fail at startup rather than
    // during crafting.
    if (count == null || !count.IsStatic || count.ReturnType != typeof(int) || SelectedRecipe == null ||
        refresh == null || display == null || !display.IsStatic || display.FieldType != typeof(bool) || costs == null)
      throw new InvalidOperationException("AAA_Crafting's material count or Max display moved.");
    displayChanged = AccessTools.StaticFieldRefAccess<bool>(display);
    harmony.Patch(count, prefix: new(typeof(CraftingMaxAmount), nameof(CountMaterial)));
    harmony.Patch(costs, transpiler: new(typeof(CraftingMaxAmount), nameof(CraftingCosts)));
    harmony.Patch(refresh, prefix: new(typeof(CraftingMaxAmount), nameof(RefreshDisplay)));
    harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed)),
      postfix: new(typeof(CraftingMaxAmount), nameof(Recount)));
    log.LogInfo("AAA_Crafting's Max uses actual crafting costs and refreshes changing chest supply within half a second.");
  }

  private static IEnumerable<CodeInstruction> CraftingCosts(IEnumerable<CodeInstruction> instructions) {
    var input = instructions.ToList();
    var amount = AccessTools.Field(typeof(Piece.Requirement), nameof(Piece.Requirement.m_amount));
    var cost = AccessTools.Method(typeof(CraftingMaxAmount), nameof(CraftingCost));
    // Any count other than four means the calculation has changed, so the patch is refused.
    if (input.Count(instruction => instruction.LoadsField(amount)) != 4)
      throw new InvalidOperationException("AAA_Crafting's Max requirement calculation moved.");
    foreach (var instruction in input) {
      if (!instruction.LoadsField(amount)) {
        yield return instruction;
        continue;
      }
      // ldfld m_amount pops the requirement and pushes an int, and this static call does the same,
      // so the stack stays balanced.
      instruction.opcode = OpCodes.Call;
      instruction.operand = cost;
      yield return instruction;
    }
  }

  private static int CraftingCost(Piece.Requirement requirement) {
    var station = Player.m_localPlayer.GetCurrentCraftingStation();
    // Upgrader resources count only at an upgrader station. Ordinary resources count elsewhere or
    // with no station, and the rest cost 0.
    if (station != null ? station.m_upgrader != requirement.m_upgraderResource : requirement.m_upgraderResource)
      return 0;
    return requirement.GetAmount(1);
  }

  private static void RefreshDisplay() {
    // Calls at 10.0 and 10.3 seconds refresh once, and a call at 10.6 refreshes again.
    if (Time.time - refreshedAt < RecountSeconds) return;
    refreshedAt = Time.time;
    ChestSupplyEligibility.Refresh();
    Recount();
    displayChanged.Invoke() = true;
  }

  /// <returns>False to replace AAA_Crafting's count with the complete Max calculation.</returns>
  private static bool CountMaterial(string itemName, ref int __result) {
    ChestSupplyEligibility.Refresh();
    var player = Player.m_localPlayer;
    var window = InventoryGui.instance;
    var recipe = window == null ? null : (Recipe)SelectedRecipe.GetValue(Selected.GetValue(window));
    var prototype = recipe == null ? null :
      recipe.m_resources.Select(requirement => requirement?.m_resItem).FirstOrDefault(
        item => item != null && item.m_itemData.m_shared.m_name == itemName);
    // Names that are not ingredients of the selected recipe return true, so the plugin's own count
    // runs.
    if (player == null || prototype == null) return true;
    // The cache also expires after half a second with no inventory change, which picks up edits to
    // chests.
    if (Time.time - countedAt > RecountSeconds) Recount();
    // Chests are queried once per name per cache period. The carried count is always live, e.g. 3
    // carried plus 7 cached gives 10.
    if (!ChestCounts.TryGetValue(itemName, out var chests))
      ChestCounts[itemName] = chests = BuildMaterialPull.InChests(player, prototype);
    __result = player.GetInventory().CountItems(itemName) + chests;
    return false;
  }

  internal static void InvalidateSupply() {
    Recount();
    if (displayChanged != null) displayChanged.Invoke() = true;
  }

  private static void Recount() {
    ChestCounts.Clear();
    countedAt = Time.time;
  }
}
