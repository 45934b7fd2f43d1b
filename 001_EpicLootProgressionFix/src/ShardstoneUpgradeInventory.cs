/*
 * Makes the enchanting table's shardstone upgrade count and spend shardstones from the local
 * player's own inventory. Two Harmony patches on InventoryManagement act only when two checks pass
 * on that call. Upgrading checks that the table is open with an active convert panel in shardstone
 * upgrade mode. Shardstone checks that the item name belongs to a shardstone, using a name set
 * rebuilt whenever ObjectDB.instance is replaced. All other counts and removals pass through
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static EpicLootProgressionFix.Plugin;
using EpicLoot.CraftingV2;
using EpicLoot;
using EpicLoot_UnityLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ShardstoneUpgradeInventory
{
  /// <summary>
  /// While true, CountCarried keeps the original count; TakeCarried does not look at this flag.
  /// </summary>
  internal static bool CountingStorage;

  /// <summary>
  /// The ObjectDB the cached shardstone names were built from, so the cache can be rebuilt when the
  /// database changes.
  /// </summary>
  private static ObjectDB namesFrom;
  private static HashSet<string> shardstones;

  private static bool Upgrading()
  {
    EnchantingTableUI table = EnchantingTableUI.instance;
    if (!table || !table.gameObject.activeInHierarchy || !Player.m_localPlayer) return false;

    // The first active ConvertUI decides the answer, so later panels are never checked.
    foreach (EnchantingTableUIPanelBase panel in table.Panels)
      if (panel is ConvertUI convert && convert.isActiveAndEnabled)
        return GameFields.ConversionMode(convert) == MaterialConversionType.ShardstoneUpgrade;
    return false;
  }

  private static bool Shardstone(string name)
  {
    if (!ObjectDB.instance) return false;
    // Reference comparison: a new ObjectDB instance, even with the same items, rebuilds the name
    // set.
    if (!ReferenceEquals(namesFrom, ObjectDB.instance))
    {
      namesFrom = ObjectDB.instance;
      shardstones = new(ObjectDB.instance.m_items
        .Select(prefab => prefab.GetComponent<ItemDrop>()?.m_itemData)
        .Where(item => item is not null && ShardStones.Shards.IsShard(item))
        .Select(item => item.m_shared.m_name));
    }
    return shardstones.Contains(name);
  }

  [HarmonyPatch(typeof(InventoryManagement), nameof(InventoryManagement.CountItem), typeof(string))]
  [HarmonyPostfix]
  private static void CountCarried(string __0, ref int __result)
  {
    // The original count is replaced, not added to, so only carried shardstones count during an
    // upgrade.
    if (!CountingStorage && Upgrading() && Shardstone(__0))
      __result = Player.m_localPlayer.GetInventory().CountItems(__0);
  }

  [HarmonyPatch(typeof(InventoryManagement), nameof(InventoryManagement.RemoveItem), typeof(string), typeof(int))]
  [HarmonyPrefix]
  private static bool TakeCarried(string __0, int __1, ref int __result)
  {
    // Returning false skips the original removal. The result is what actually left the inventory:
    // with 5 carried and 8 requested, before is 5 and after is 0, so 5 is reported.
    if (!Upgrading() || !Shardstone(__0)) return true;
    Inventory inventory = Player.m_localPlayer.GetInventory();
    int before = inventory.CountItems(__0);
    inventory.RemoveItem(__0, __1);
    __result = before - inventory.CountItems(__0);
    return false;
  }
}
