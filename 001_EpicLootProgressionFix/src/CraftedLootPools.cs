/*
 * Replaces both weighted-pool setups inside EpicLoot's ResolveLootDrop with a version that
 * multiplies each entry's weight by the share of its items the player may receive. Share walks
 * nested item sets recursively and caches each name's result in a dictionary that lasts for one
 * Setup call, so a name that appears many times is resolved once. When the feature is inactive, or
 * when every adjusted weight is zero, the pool is set up exactly as before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Scales the weight of each entry in EpicLoot's weighted loot rolls by the share of its items that the player is eligible for.</summary>
[HarmonyPatch(typeof(LootRoller), "ResolveLootDrop", typeof(LootDrop), typeof(float), typeof(bool), typeof(LootScalingContext))]
internal static class CraftedLootPools
{
    private const int MaximumDepth = 32;
    internal static bool Active => Eligibility.CraftingMode && !LootRoller.CheatDisableGating && (Player.m_localPlayer != null || TreasureProgression.Current != null);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Setup below takes the pool as its first parameter, matching the receiver of the instance
        // call it stands in for, so the arguments already on the stack fit; 2 is the expected
        // number of matching calls.
        return Transpilers.CallInstead(instructions,
            x => x.Calls(AccessTools.Method(typeof(WeightedRandomCollection<LootDrop>), nameof(WeightedRandomCollection<LootDrop>.Setup))),
            AccessTools.Method(typeof(CraftedLootPools), nameof(Setup)), 2, "EpicLoot loot resolver changed; expected two weighted pool rolls.");
    }

    private static void Setup(WeightedRandomCollection<LootDrop> roll, IEnumerable<LootDrop> loot, Func<LootDrop, float> weight, bool removeOnSelect)
    {
        if (!Active)
        {
            roll.Setup(loot, weight, removeOnSelect);
            return;
        }
        // The entries are copied to a list because they are enumerated twice, once by Sum and once
        // by the pool.
        List<LootDrop> entries = loot.ToList();
        // Build the aggregate once rather than walking the same nested item sets for every pool member.
        Dictionary<string, float> shares = new(StringComparer.Ordinal);
        float Adjusted(LootDrop entry) => weight(entry) * Share(entry?.Item, shares, 0);
        // An empty adjusted pool must leave EpicLoot's original weights intact.
        if (entries.Sum(Adjusted) > 0)
        {
            roll.Setup(entries, Adjusted, removeOnSelect);
            return;
        }
        roll.Setup(entries, weight, removeOnSelect);
    }

    internal static float Share(string item, Dictionary<string, float> shares, int depth)
    {
        // Empty names and chains deeper than MaximumDepth count as fully eligible, so runaway
        // nesting never removes weight.
        if (string.IsNullOrEmpty(item) || depth > MaximumDepth)
        {
            return 1;
        }
        if (shares.TryGetValue(item, out float known))
        {
            return known;
        }
        float share;
        // Denied items never count.
        if (LootDenyList.IsDenied(item))
        {
            share = 0;
        }
        else if (LootRoller.ItemSets.TryGetValue(item, out LootItemSet itemSet))
        {
            float weight = 0;
            float qualified = 0;
            // Guard cycles without replacing an item set that was merely requested more than once in different subtrees.
            shares[item] = 1;
            foreach (LootDrop entry in itemSet.Loot ?? Array.Empty<LootDrop>())
            {
                if (entry == null || entry.Weight <= 0)
                {
                    continue;
                }
                weight += entry.Weight;
                qualified += entry.Weight * Share(entry.Item, shares, depth + 1);
            }
            // Weights of 3 for an eligible entry and 1 for an ineligible one give 3/4 = 0.75; a
            // set with no positive weights yields 0.
            share = weight > 0 ? qualified / weight : 0;
        }
        else if (item.IndexOf('.') >= 0 || GatedItemTypeHelper.ItemsByTypeAndBoss.ContainsKey(item))
        {
            share = 1;
        }
        else if (GatedItemTypeHelper.AllItemsWithDetails.ContainsKey(item))
        {
            share = Eligibility.IsCraftingEligible(item) ? 1 : 0;
        }
        else
        {
            // Any other name that resolves to an enchantable ItemDrop prefab counts as 0; unknown
            // names, and any lookup made while ObjectDB.instance is null, count as 1.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            share = drop != null && EpicLoot.EpicLoot.IsAllowedMagicItemType(drop.m_itemData) ? 0 : 1;
        }
        shares[item] = share;
        return share;
    }
}
