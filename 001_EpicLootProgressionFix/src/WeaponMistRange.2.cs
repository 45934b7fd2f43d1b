/*
 * When the plugin looked up in Initialize is present, hooks VisEquipment.AttachItem so that every
 * demister on an attached item takes that plugin's range settings, scaled by item quality. Listed
 * weapons without a demister first get a copy of the SwordMistwalker one.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Apply Better Wisps' range settings to the demisters of attached items, and
// give the weapons it never tags a visual borrowed from Mistwalker.
internal static class WeaponMistRange
{
  /// <summary>
  /// Prefab name hashes, compared with the itemHash that AttachItem receives.
  /// </summary>
  private static readonly HashSet<int> AddedWeapons = new()
  {
    "KnifeSkollAndHati".GetStableHashCode(),
    "FW_KnifeSkollAndHati".GetStableHashCode(),
    "SP_KnifeSkollAndHati".GetStableHashCode(),
    "BattleaxeSkullSplittur".GetStableHashCode(),
    "StaffFireball".GetStableHashCode(),
    "StaffIceShards".GetStableHashCode(),
    "StaffShield".GetStableHashCode(),
    "StaffSkeleton".GetStableHashCode(),
    "GrapplingHook".GetStableHashCode(),
    "PickaxeBlackMetal".GetStableHashCode()
  };

  private static ConfigEntry<float> baseRange;
  private static ConfigEntry<float> rangePerLevel;

  internal static void Initialize(Harmony harmony)
  {
    // Without the plugin nothing is patched, so SetRange never runs with the config entries unset.
    if (!PluginIds.TryGet("digitalroot.mods.betterWisps", out var plugin)) return;
    if (!plugin.Instance.Config.TryGetEntry<float>("General", "Base Range", out baseRange) ||
      !plugin.Instance.Config.TryGetEntry<float>("General", "Increased Range Per Level", out rangePerLevel))
      throw new System.InvalidOperationException("Better Wisps' range settings changed.");

    harmony.Patch(AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.AttachItem)),
      postfix: new HarmonyMethod(typeof(WeaponMistRange), nameof(SetRange)));
  }

  private static void SetRange(GameObject __result, int itemHash, bool enableEquipEffects, int quality)
  {
    if (!__result || !enableEquipEffects) return;
    // A listed weapon lacking a demister gets a copy of the SwordMistwalker's. The copy is found
    // even if inactive and is placed with its local transform under the item.
    if (AddedWeapons.Contains(itemHash) && !__result.GetComponentInChildren<Demister>())
      Object.Instantiate(ObjectDB.instance.GetItemPrefab("SwordMistwalker")
        .GetComponentInChildren<Demister>(true).gameObject, __result.transform, false);

    // Quality below 1 counts as 1. With a base of 6 and 2 per level, quality 3 gives 10 and
    // quality 0 gives 6.
    foreach (var demister in __result.GetComponentsInChildren<Demister>())
      demister.m_forceField.endRange = baseRange.Value +
        rangePerLevel.Value * (Mathf.Max(1, quality) - 1);
  }
}
