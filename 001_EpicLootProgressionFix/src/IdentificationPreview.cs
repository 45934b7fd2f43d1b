/*
 * Replaces the enchanting table's identify-roll preview while Eligibility.CraftingMode is on,
 * listing every item the selected unidentified items could become. For each distinct biome among
 * the selection it takes the category's loot tables from the UI controller's private helpers. It
 * asks LootRoller for per-entry chances at the player's position, expands each positive entry
 * through Eligibility.Candidates and adds each item id's prefab once. When crafting mode is off,
 * the original method runs unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Identify previews everything a table can roll.
[HarmonyPatch(typeof(EpicLoot.CraftingV2.EnchantingUIController), "GetPotentialItemRollsByCategory",
    new[] { typeof(string), typeof(List<ItemDrop.ItemData>), typeof(bool) },
    new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
internal static class IdentificationPreview
{
    // Category resolves the filter to an identify config and Tables gives that config's loot
    // tables for one biome; both are bound once when the class is first used.
    private static readonly Func<string, IdentifyTypeConfig> Category = AccessTools
        .MethodDelegate<Func<string, IdentifyTypeConfig>>(AccessTools.Method(
            typeof(EpicLoot.CraftingV2.EnchantingUIController), "SelectLootIdentifyDetails"));

    private static readonly Func<IdentifyTypeConfig, Heightmap.Biome, List<LootTable>> Tables =
        AccessTools.MethodDelegate<Func<IdentifyTypeConfig, Heightmap.Biome, List<LootTable>>>(
            AccessTools.Method(typeof(EpicLoot.CraftingV2.EnchantingUIController),
                "GetLootTablesForIdentifyStyle"));

    private static bool Prefix(string filter, List<ItemDrop.ItemData> itemsSelected,
        ref bool hasLoot, ref List<InventoryItemListElement> __result)
    {
        if (!Eligibility.CraftingMode)
        {
            return true;
        }

        hasLoot = false;
        // Set before any early return so the caller always gets an empty list, never null.
        __result = new List<InventoryItemListElement>();
        IdentifyTypeConfig config = Category(filter);
        if (config is null || Player.m_localPlayer == null)
        {
            return false;
        }

        HashSet<string> added = new();
        // Distinct means the tables are queried once per biome: three Meadows items and one Swamp
        // item give two passes.
        foreach (Heightmap.Biome biome in itemsSelected
                     .Where(x => x is not null && x.m_dropPrefab != null)
                     .Select(EnchantHelper.GetBiomeFromUnidentifiedItem).Distinct())
        {
            List<LootTable> tables = Tables(config, biome);
            foreach (KeyValuePair<string, float> chance in LootRoller.GetLootTableChances(
                Player.m_localPlayer.transform.position, tables))
            {
                // Entries with no positive chance cannot roll, so they add nothing to the preview.
                if (chance.Value <= 0)
                {
                    continue;
                }

                foreach (string id in Eligibility.Candidates(chance.Key))
                {
                    // added spans every biome, so an id reachable from two biomes is listed once,
                    // in first-seen order.
                    if (!added.Add(id))
                    {
                        continue;
                    }

                    GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                    ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    // Ids with no prefab or no ItemDrop component are skipped without error.
                    if (drop != null)
                    {
                        __result.Add(new InventoryItemListElement { Item = drop.m_itemData });
                    }
                }
            }
        }

        hasLoot = __result.Count > 0;
        // Returning false skips the original in both the early and normal exits.
        return false;
    }
}
