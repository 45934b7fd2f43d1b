/*
 * Shows set bonuses in tooltips as running totals when several tiers of one set grant the same
 * effect type. Stacked finds the set that holds a bonus, gathers that set's tiers up to the bonus
 * with the same effect type, and lets Sum merge them into one new bonus. RuneRows feeds the merged
 * bonus to EpicLoot's set bonus descriptions. PieceRows applies the same running sum to the
 * gathered tooltip rows of the last set.
 */
using EpicLoot;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EpicLootProgressionFix;

internal static class SetBonusTotals
{
    /// <summary>
    /// Sum fills exactly these six rarities of the combined value table.
    /// </summary>
    private static readonly ItemRarity[] Rarities =
    {
        ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary, ItemRarity.Mythic, ItemRarity.Ancient
    };

    private static SetBonusInfo Stacked(SetBonusInfo bonus)
    {
        if (bonus?.Effect == null)
        {
            return bonus;
        }

        // The first set whose bonus list contains this exact bonus decides the result; a bonus
        // that is in no set comes back unchanged.
        foreach (LegendarySetInfo set in UniqueLegendaryHelper.AllSets.Values)
        {
            if (set?.SetBonuses == null || !set.SetBonuses.Contains(bonus))
            {
                continue;
            }

            List<SetBonusInfo> stack = set.SetBonuses
                .Where(row => row != null && row.Effect != null)
                .OrderBy(row => row.Count)
                .ToList();
            // Tiers are taken in Count order up to and including this bonus, then filtered to its
            // effect type. Example: with tiers at 2, 4 and 6 pieces, where the 2 and 6 tiers share
            // an effect, the 6-piece row becomes the sum of both and the 2-piece row stays alone.
            List<SetBonusInfo> active = stack.Take(stack.IndexOf(bonus) + 1)
                .Where(row => row.Effect.Type == bonus.Effect.Type)
                .ToList();
            return active.Count == 1 ? bonus : Sum(bonus, active);
        }

        return bonus;
    }

    private static SetBonusInfo Sum(SetBonusInfo bonus, List<SetBonusInfo> stack)
    {
        MagicItemEffectDefinition.ValuesPerRarityDef values = new();
        foreach (ItemRarity rarity in Rarities)
        {
            // Each rarity's total is the sum of every tier's value at that rarity, as EpicLoot
            // evaluates it, stored as a fixed value with Min equal to Max.
            float value = stack.Sum(row => SetBonusEvaluator.GetBonusValue(row, rarity));
            MagicItemEffectDefinition.ValueDef total = new MagicItemEffectDefinition.ValueDef
            {
                MinValue = value,
                MaxValue = value,
                Increment = 1
            };
            switch (rarity)
            {
                case ItemRarity.Magic: values.Magic = total; break;
                case ItemRarity.Rare: values.Rare = total; break;
                case ItemRarity.Epic: values.Epic = total; break;
                case ItemRarity.Legendary: values.Legendary = total; break;
                case ItemRarity.Mythic: values.Mythic = total; break;
                case ItemRarity.Ancient: values.Ancient = total; break;
            }
        }

        // A new object is returned, so the set's own bonus data is never modified; Values mirrors
        // the Legendary total.
        return new SetBonusInfo
        {
            Count = bonus.Count,
            Effect = new GuaranteedMagicEffect
            {
                Type = bonus.Effect.Type,
                Values = values.Legendary,
                ValuesPerRarity = values
            }
        };
    }

    [HarmonyPatch]
    private static class RuneRows
    {
        private static IEnumerable<MethodBase?> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SetDescriptions), nameof(SetDescriptions.DescribeSetBonus));
            yield return AccessTools.Method(typeof(SetDescriptions), nameof(SetDescriptions.DescribeSetBonusDetail),
                new[] { typeof(MagicItemEffectDefinition), typeof(SetBonusInfo), typeof(List<ItemRarity>) });
        }

        private static void Prefix(ref SetBonusInfo bonus) => bonus = SetBonusTotals.Stacked(bonus);
    }

    [HarmonyPatch]
    private static class PieceRows
    {
        private static MethodBase? TargetMethod() =>
            AccessTools.Method(MagicTooltipContext.Gatherer, "GatherLegendarySet");

        private static void Postfix(object __instance)
        {
            // Only the most recently gathered set is rewritten; its data is read through
            // reflection on the gatherer instance.
            List<TooltipSet> sets = ((ItemTooltipData)MagicTooltipContext.Data.GetValue(__instance)).Sets;
            if (!sets.Any())
            {
                return;
            }

            Dictionary<string, float> running = new();
            foreach (TooltipSetBonus? row in sets[^1].Bonuses)
            {
                if (row == null || !MagicItemEffectDefinitions.TryGet(row.EffectType, out MagicItemEffectDefinition definition))
                {
                    continue;
                }

                // The first row of each effect type keeps its text, and later rows show the
                // running sum: rows worth 5 and 3 of one type read 5 and 8.
                bool stacked = running.TryGetValue(row.EffectType, out float value);
                float total = running[row.EffectType] = value + row.Value;
                if (!stacked)
                {
                    continue;
                }

                row.Text = MagicItem.GetEffectText(definition, total);
                if (row.Detail != null)
                {
                    row.Detail = SetDescriptions.DescribeSetBonusDetail(definition, total);
                }
            }
        }
    }
}
