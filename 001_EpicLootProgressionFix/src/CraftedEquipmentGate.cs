/*
 * In craftable-item mode, an item needs a gate exactly when Eligibility rejects it. Other modes,
 * or no player and no current progression, run the original check.
 */
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.CheckIfItemNeedsGate),
  typeof(GatedItemTypeMode), typeof(string))]
internal static class CraftedEquipmentGate {
  private static bool Prefix(GatedItemTypeMode mode, string itemName, ref bool __result) {
    if (mode != GatedItemTypeMode.CraftableItems || (Player.m_localPlayer == null && TreasureProgression.Current == null))
      return true;
    __result = !Eligibility.IsCraftingEligible(itemName);
    return false;
  }
}
