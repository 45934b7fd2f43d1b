/*
 * While the enchanting table's conversion panel is in shardstone upgrade mode, the material count
 * and material removal for shardstone names go to the local player's inventory. Upgrading checks
 * the active panel, and Shardstone tests the name against a cached set. The postfix overwrites the
 * count, and the prefix replaces the removal entirely.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// While upgrading at the enchanting table, shardstones are counted and taken from the carried inventory.
[HarmonyPatch]
internal static class ShardstoneUpgradeInventory
{
    /// <summary>
    /// Records which ObjectDB built the cached name set. The set is rebuilt whenever the instance
    /// changes.
    /// </summary>
    private static ObjectDB namesFrom;
    private static HashSet<string> shardstones;

    private static bool Upgrading()
    {
        EnchantingTableUI table = EnchantingTableUI.instance;
        if (table == null || !table.gameObject.activeInHierarchy || Player.m_localPlayer == null)
        {
            return false;
        }

        // The first active ConvertUI decides the answer. A table with none active is not
        // upgrading.
        foreach (EnchantingTableUIPanelBase panel in table.Panels)
        {
            if (panel is ConvertUI convert && convert.isActiveAndEnabled)
            {
                return GameFields.ConversionMode(convert) == MaterialConversionType.ShardstoneUpgrade;
            }
        }
        return false;
    }

    private static bool Shardstone(string name)
    {
        if (ObjectDB.instance == null)
        {
            return false;
        }
        if (namesFrom != ObjectDB.instance)
        {
            namesFrom = ObjectDB.instance;
            // Keyed by shared item name, which is the form the patched methods receive as their
            // first argument.
            shardstones = new HashSet<string>(ObjectDB.instance.m_items
                .Select(prefab => prefab.GetComponent<ItemDrop>()?.m_itemData)
                .Where(item => item is not null && Shards.IsShard(item))
                .Select(item => item.m_shared.m_name));
        }
        return shardstones.Contains(name);
    }

    [HarmonyPatch(typeof(InventoryManagement), nameof(InventoryManagement.CountItem), typeof(string))]
    [HarmonyPostfix]
    private static void CountCarried(string __0, ref int __result)
    {
        if (Upgrading() && Shardstone(__0))
        {
            // Replaces whatever count the original produced, so only carried stones count.
            __result = Player.m_localPlayer.GetInventory().CountItems(__0);
        }
    }

    [HarmonyPatch(typeof(InventoryManagement), nameof(InventoryManagement.RemoveItem), typeof(string), typeof(int))]
    [HarmonyPrefix]
    private static bool TakeCarried(string __0, int __1, ref int __result)
    {
        if (!Upgrading() || !Shardstone(__0))
        {
            return true;
        }
        Inventory inventory = Player.m_localPlayer.GetInventory();
        int before = inventory.CountItems(__0);
        inventory.RemoveItem(__0, __1);
        // Reports the actual drop in the carried count rather than the requested amount.
        __result = before - inventory.CountItems(__0);
        return false;
    }
}
