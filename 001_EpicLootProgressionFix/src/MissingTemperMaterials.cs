/*
 * Makes a rarity non-temperable when any of its requirements is marked invalid, and logs each
 * rarity and material pair only once.
 */
using System.Collections.Generic;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(TemperMan), nameof(TemperMan.IsTemperableRarity))]
internal static class MissingTemperMaterials
{
  /// <summary>
  /// Holds the rarity and prefab keys already logged, so repeated calls do not log the same problem
  /// again.
  /// </summary>
  private static readonly HashSet<string> Reported = [];

  private static void Postfix(ItemRarity rarity, ref bool __result)
  {
    if (!__result)
    {
      return;
    }

    foreach (TemperRequirement resource in TemperMan.GetRequirements(rarity))
    {
      if (resource.isValid)
      {
        continue;
      }

      // The loop keeps going after a failure, so every invalid material gets reported, not just
      // the first.
      __result = false;
      if (Reported.Add(rarity + ":" + resource.prefab))
      {
        EpicLoot.EpicLoot.LogError($"Tempering requires missing material {resource.prefab}; {rarity} recipe is unavailable.");
      }
    }
  }
}
