/*
 * In Crafting History mode with a local player, discards the loot mod's pick of an item from a
 * type when that item is not unlocked or not gated at any of the valid boss tiers. The result is
 * left null, so nothing ineligible drops.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;

namespace EpicLootProgressionFix {
  [HarmonyPatch(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.GetGatedItemFromType),
      typeof(string), typeof(GatedItemTypeMode), typeof(HashSet<string>), typeof(List<string>),
      typeof(bool), typeof(bool), typeof(bool), typeof(System.Random))]
  internal static class EquipmentFallback {
    private static void Postfix(GatedItemTypeMode mode, List<string> validBosses, ref string __result) {
      if (mode == GatedItemTypeMode.CraftingHistory && Player.m_localPlayer != null &&
          !Eligibility.IsCraftingEligibleAtTiers(__result, validBosses)) {
        __result = null;
      }
    }
  }
}
