using System;
using EpicLoot;
using EpicLoot.CraftingV2;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EnchantingUIController))]
internal static class RuneOperations
{
    // After EpicLoot builds the rune, its first effect is recomputed from the extracted effect
    // of the selected item and the power modifier.
    [HarmonyPostfix, HarmonyPatch(nameof(EnchantingUIController.BuildEnchantedRune))]
    private static void ExtractedRunePower(ItemDrop.ItemData selectedItem, int targetEnchant, float powerModifier, ItemDrop.ItemData __result)
    {
        if (__result == null) return;
        var target = selectedItem.GetMagicItem().Effects[targetEnchant];
        MagicItem rune = __result.GetMagicItem();
        RuneExtractionPower.Extract(target, rune.Effects[0], powerModifier);
        WithReason("Rune", () => __result.SaveMagicItem(rune));
        RuneStacks.Normalize(__result);
    }

    // A legendary or set item with a single effect and no sockets is kept after extraction:
    // only the effect is removed, and the rarity lowered when requested.
    [HarmonyPrefix, HarmonyPatch(nameof(EnchantingUIController.ReduceItemAfterRuneExtract))]
    private static bool PreserveExtractedItem(ItemDrop.ItemData item, int targetEnchant, bool reduceRarity)
    {
        MagicItem magic = item.GetMagicItem();
        if (magic == null || targetEnchant != 0 || magic.Effects.Count != 1 || magic.SocketCount > 0 || magic.Sockets.Count > 0 ||
            (string.IsNullOrEmpty(magic.LegendaryID) && string.IsNullOrEmpty(magic.SetID)))
            return true;
        magic.RemoveEffectAt(0);
        if (reduceRarity && magic.Rarity > 0) magic.Rarity--;
        WithReason("Rune", () => item.SaveMagicItem(magic));
        return false;
    }

    private static readonly Action<string, Action> WithReason = AccessTools.MethodDelegate<Action<string, Action>>(AccessTools.Method(
        typeof(API), "WithChangeReason", new[] { typeof(string), typeof(Action) }));
}
