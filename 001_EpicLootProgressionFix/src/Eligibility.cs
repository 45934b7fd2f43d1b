/*
 * Decides which items a Crafting History roll may produce for the current player or treasure
 * buyer. Candidates walks a requested entry recursively. Loot-set names expand to their level-1
 * drops with positive weight, and item types resolve across all valid boss tiers. A gated item is
 * returned as-is when unlocked, and otherwise is replaced by an unlocked item of its type at the
 * tiers its required bosses allow. An empty list means nothing may drop, and eligibility reads the
 * treasure progression's unlocked set when one is active and the crafting history otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using UnityEngine;

namespace EpicLootProgressionFix {
  internal static class Eligibility {
    internal static bool CraftingMode =>
        EpicLoot.EpicLoot.GetGatedItemTypeMode() == GatedItemTypeMode.CraftingHistory;

    /// <summary>
    /// Denied or empty names give an empty list, which callers treat as withheld.
    /// </summary>
    internal static List<string> Candidates(string item) {
      var candidates = new List<string>();
      if (string.IsNullOrEmpty(item) || LootDenyList.IsDenied(item)) {
        return candidates;
      }

      if (LootRoller.LootSetContainsEntry(item)) {
        foreach (LootTable subtable in LootRoller.GetFullyResolvedLootTable(item)) {
          foreach (LootDrop drop in LootRoller.GetLootForLevel(subtable, 1, true)
              .Where(x => x.Weight > 0)) {
            candidates.AddRange(Candidates(drop.Item));
          }
        }
        // Distinct is needed because several subtables can yield the same item.
        return candidates.Distinct().ToList();
      }

      if (GatedItemTypeHelper.ItemsByTypeAndBoss.ContainsKey(item)) {
        return FromType(item, GatedItemTypeHelper.DetermineValidBosses(
            GatedItemTypeMode.CraftingHistory, false, null));
      }

      GatedItemDetails details;
      // Items outside the gated catalogue pass through only when the loot mod would not treat them
      // as a magic item type; if no prefab or ItemDrop is found, nothing is returned.
      if (!GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(item, out details)) {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null && !EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData)) {
          candidates.Add(item);
        }
        return candidates;
      }
      if (IsCraftingEligible(item)) {
        return new List<string> { item };
      }
      List<string> fallbackTiers = GatedItemTypeHelper.DetermineValidBosses(
          GatedItemTypeMode.CraftingHistory, false, details.RequiredBosses);
      return FromType(details.Type, fallbackTiers);
    }

    /// <summary>
    /// Tries each tier in the given order, first for the type itself and then for its same-tier
    /// fallback type, and returns the first non-empty set. For tiers A then B with nothing unlocked
    /// at A, B is checked before the single fallback item, which is added only if it is unlocked
    /// and gated at one of the tiers.
    /// </summary>
    private static List<string> FromType(string type, List<string> tiers) {
      var candidates = new List<string>();
      foreach (string tier in tiers) {
        candidates = AtTier(type, tier);
        if (candidates.Count > 0) {
          return candidates;
        }
        Fallback sameTierFallback;
        if (GatedItemTypeHelper.FallbackByType.TryGetValue(type, out sameTierFallback) &&
            !string.IsNullOrEmpty(sameTierFallback.Type) && sameTierFallback.Type != type) {
          candidates = AtTier(sameTierFallback.Type, tier);
          if (candidates.Count > 0) {
            return candidates;
          }
        }
      }
      Fallback fallback;
      if (GatedItemTypeHelper.FallbackByType.TryGetValue(type, out fallback) &&
          IsCraftingEligibleAtTiers(fallback.Item, tiers)) {
        candidates.Add(fallback.Item);
      }
      return candidates;
    }

    internal static bool IsCraftingEligible(string item) {
      if (string.IsNullOrEmpty(item) || LootDenyList.IsDenied(item)) {
        return false;
      }
      return TreasureProgression.Current != null
          ? TreasureProgression.Current.Unlocked.Contains(item)
          : CraftingHistory.IsUnlocked(item);
    }

    /// <summary>
    /// True only when the item is unlocked, appears in the gated catalogue, and one of its required
    /// bosses is among the given tiers; a null or empty item fails the first check.
    /// </summary>
    internal static bool IsCraftingEligibleAtTiers(string item, List<string> tiers) {
      GatedItemDetails details;
      return IsCraftingEligible(item) &&
          GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(item, out details) &&
          details.RequiredBosses.Any(tiers.Contains);
    }

    private static List<string> AtTier(string type, string tier) {
      Dictionary<string, List<string>> byTier;
      List<string> items;
      if (!GatedItemTypeHelper.ItemsByTypeAndBoss.TryGetValue(type, out byTier) ||
          !byTier.TryGetValue(tier, out items)) {
        return new List<string>();
      }
      return items.Where(IsCraftingEligible).Distinct().ToList();
    }
  }
}
