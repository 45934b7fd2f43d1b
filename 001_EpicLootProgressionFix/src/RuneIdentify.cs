using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Sets the extracted rune's effect value from the source item's effect.</summary>
[HarmonyPatch(typeof(EpicLoot.CraftingV2.EnchantingUIController), "BuildEnchantedRune")]
internal static class ExtractedRuneRange
{
    // The value is capped at the effect's roll range before the power modifier applies.
    private static void Postfix(ItemDrop.ItemData selectedItem, int targetEnchant, float powerModifier, ItemDrop.ItemData __result)
    {
        if (__result == null) return;
        var source = selectedItem.GetMagicItem();
        var effect = source.Effects[targetEnchant];
        var range = EpicLoot.MagicItemEffectDefinitions.GetRollRange(source, effect.EffectType);
        float value = effect.EffectValue;
        // NaN, zero, negative or 999+ modifiers, and values of 1 or less, keep the raw effect
        // value. Example: value 12, range max 10, modifier 1.5 gives 15.
        if (!float.IsNaN(powerModifier) && powerModifier > 0 && powerModifier < 999 && value > 1)
            value = (range == null ? value : Mathf.Min(value, range.MaxValue)) * powerModifier;

        var rune = __result.GetMagicItem();
        // The rune holds its single effect at index 0.
        rune.Effects[0].EffectValue = value;
        RuneOperations.WithReason("Rune", () => __result.SaveMagicItem(rune));
    }
}

[HarmonyPatch(typeof(EpicLoot.CraftingV2.EnchantingUIController), "ReduceItemAfterRuneExtract")]
internal static class PreserveExtractedItem
{
    // Only an unsocketed legendary or set item with a single effect is kept;
    // everything else goes through EpicLoot's own reduction.
    private static bool Prefix(ItemDrop.ItemData item, int targetEnchant, bool reduceRarity)
    {
        var magic = item.GetMagicItem();
        // targetEnchant must be 0 because it is the only effect; a socketed item, or one with
        // neither a legendary nor a set ID, falls back to EpicLoot.
        if (magic == null || targetEnchant != 0 || magic.Effects.Count != 1 ||
            magic.SocketCount > 0 || magic.Sockets.Count > 0 ||
            string.IsNullOrEmpty(magic.LegendaryID) && string.IsNullOrEmpty(magic.SetID)) return true;

        // Only the effect is removed; the legendary or set identity stays on the item.
        magic.RemoveEffectAt(0);
        // The rarity stays at 0 or above.
        if (reduceRarity && magic.Rarity > 0) magic.Rarity--;
        RuneOperations.WithReason("Rune", () => item.SaveMagicItem(magic));
        return false;
    }
}
