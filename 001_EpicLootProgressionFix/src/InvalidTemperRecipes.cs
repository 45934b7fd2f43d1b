/*
 * Removes a rarity's tempering costs from the cost map when any of them cannot be used. This runs
 * after each config apply, and through Initialize against the current adventure config.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Crafting;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(TemperMan), nameof(TemperMan.ApplyConfig))]
internal static class InvalidTemperRecipes
{
  internal static void Initialize()
  {
    Postfix(AdventureDataManager.Config?.Tempering);
  }

  private static void Postfix(TemperingConfig config)
  {
    if (config?.CostsByRarity == null)
    {
      return;
    }

    foreach (KeyValuePair<ItemRarity, List<ItemAmountConfig>> recipe
      in config.CostsByRarity)
    {
      // One bad entry drops the whole rarity: a null list or entry, an empty item name, or an
      // amount of zero or less.
      if (recipe.Value == null ||
        recipe.Value.Any(cost => cost == null ||
          string.IsNullOrWhiteSpace(cost.Item) || cost.Amount <= 0))
      {
        TemperMan.costMap.Remove(recipe.Key);
        EpicLoot.EpicLoot.LogError(
          $"Tempering recipe for {recipe.Key} is invalid; correct its material costs.");
      }
    }
  }
}
