/*
 * Adds a sacrifice line to trophy tooltips that names the shard and runestone tiers the trophy
 * yields, each colored by rarity and placed after the weight line.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.Crafting;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class TrophySacrificeTooltips
{
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void Postfix(ItemDrop.ItemData item, ref string __result)
  {
    if (item?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return;

    var products = EnchantCostsHelper.GetSacrificeProducts(item);
    if (products == null) return;

    var tiers = new HashSet<string>(StringComparer.Ordinal);
    var colored = new List<string>();
    foreach (var product in products)
    {
      var prefix = product.Item.StartsWith("Shard", StringComparison.Ordinal) ? "Shard" :
                   product.Item.StartsWith("Runestone", StringComparison.Ordinal) ? "Runestone" : null;
      // The name must round-trip exactly. "Shard1" parses to a defined rarity value, but that
      // value's name isn't "1", so the product is skipped. Repeated tier items are also skipped.
      if (prefix == null || !Enum.TryParse(product.Item.Substring(prefix.Length), out ItemRarity rarity) ||
          !Enum.IsDefined(typeof(ItemRarity), rarity) || product.Item != prefix + rarity.ToString() || !tiers.Add(product.Item)) continue;

      var prefab = ObjectDB.instance.GetItemPrefab(product.Item)?.GetComponent<ItemDrop>();
      if (prefab == null) continue;

      var localized = Localization.instance.Localize(prefab.m_itemData.m_shared.m_name);
      colored.Add("<color=" + EpicLoot.EpicLoot.GetRarityColor(rarity) + ">" + localized + "</color>");
    }

    if (colored.Count == 0) return;

    var block = "\n\n" + Localization.instance.Localize("$mod_epicloot_sacrifice") + ": " + string.Join(", ", colored);
    // Tries the unlocalized weight token first, then the localized label.
    var weight = __result.IndexOf("\n$item_weight:", StringComparison.Ordinal);
    if (weight < 0) weight = __result.IndexOf("\n" + Localization.instance.Localize("$item_weight") + ":", StringComparison.Ordinal);
    // The block goes just before the newline that ends the weight line, and is appended if that
    // line is last or missing. In "...\nWeight: 1.2\nValue: 5" it lands right after "1.2".
    var insert = weight < 0 ? -1 : __result.IndexOf('\n', weight + 1);
    __result = insert < 0 ? __result + block : __result.Insert(insert, block);
  }
}
