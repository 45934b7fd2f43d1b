/*
 * In crafting mode, builds the Identify preview from the loot tables of each distinct biome among
 * the selected unidentified items instead of running the original method. Every table entry with a
 * positive chance expands through Eligibility.Candidates into item ids. Each id is added once, in
 * first-seen order, when ObjectDB has a prefab for it with an ItemDrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// The Identify sample list must be a deterministic finite union of the lootable
/// item groups.
/// </summary>
[HarmonyPatch(typeof(EnchantingUIController), nameof(EnchantingUIController.GetPotentialItemRollsByCategory),
    new[] { typeof(string), typeof(List<ItemDrop.ItemData>), typeof(bool) },
    new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
internal static class IdentificationPreview
{
  // Binds the private method that turns the filter string into an identify type config; a null
  // config ends the preview with an empty list and hasLoot false.
  private static readonly Func<string, IdentifyTypeConfig> Category = AccessTools.MethodDelegate<
      Func<string, IdentifyTypeConfig>>(AccessTools.Method(typeof(EnchantingUIController),
      "SelectLootIdentifyDetails"));

  private static readonly Func<IdentifyTypeConfig, Heightmap.Biome, List<LootTable>> Tables = AccessTools.
      MethodDelegate<Func<IdentifyTypeConfig, Heightmap.Biome, List<LootTable>>>(AccessTools.Method(
      typeof(EnchantingUIController), "GetLootTablesForIdentifyStyle"));

  private static bool Prefix(string filter, List<ItemDrop.ItemData> itemsSelected, ref bool hasLoot,
      ref List<InventoryItemListElement> __result)
  {
    if (!Eligibility.CraftingMode) return true;
    hasLoot = false;
    __result = new List<InventoryItemListElement>();
    IdentifyTypeConfig type = Category(filter);
    if (type == null || Player.m_localPlayer == null) return false;
    // Ids seen in an earlier biome or table are skipped here, so a candidate shared by several
    // tables yields one list entry.
    HashSet<string> candidates = new();
    foreach (Heightmap.Biome biome in itemsSelected.Where(x => x != null && x.m_dropPrefab != null)
                 .Select(EnchantHelper.GetBiomeFromUnidentifiedItem).Distinct())
    foreach (KeyValuePair<string, float> roll in LootRoller.GetLootTableChances(Player.m_localPlayer.transform.position,
                 Tables(type, biome)))
    {
      if (roll.Value <= 0) continue;
      foreach (string id in Eligibility.Candidates(roll.Key))
        if (candidates.Add(id))
        {
          GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
          ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
          if (item != null) __result.Add(new InventoryItemListElement { Item = item.m_itemData });
        }
    }
    hasLoot = __result.Count > 0;
    return false;
  }
}
