/*
 * Replaces the loot mod's choice of a gated item name in Crafting History mode with a random pick
 * from the eligible candidates. Withheld records the requested entry when nothing is eligible, so
 * the later missing-item error can be explained; it is cleared at the start of every call.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
  [HarmonyPatch(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.GetGatedItemNameFromItemOrType))]
  internal static class EquipmentRoll {
    internal static string Withheld;

    private static bool Prefix(string itemOrType, GatedItemTypeMode gatedMode, ref string __result) {
      Withheld = null;
      if (gatedMode != GatedItemTypeMode.CraftingHistory) {
        return true;
      }
      // With no local player and no treasure progression, the original runs unless boss or bounty
      // loot needs a fallback, in which case Club is forced so those rewards are not empty.
      if (Player.m_localPlayer == null && TreasureProgression.Current == null) {
        if (!BossLoot.NeedsFallback && !BountyLoot.NeedsFallback) {
          return true;
        }
        __result = "Club";
        return false;
      }
      var candidates = Eligibility.Candidates(itemOrType);
      if (candidates.Count == 0 && (BossLoot.NeedsFallback || BountyLoot.NeedsFallback)) {
        __result = "Club";
        return false;
      }
      if (candidates.Count == 0) {
        Withheld = itemOrType;
      }
      // Null tells the caller nothing may drop; Random.Range's int upper bound is exclusive, so
      // every index can be picked.
      __result = candidates.Count == 0 ? null : candidates[Random.Range(0, candidates.Count)];
      return false;
    }
  }
}
