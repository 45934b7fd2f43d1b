/*
 * Adjusts EpicLoot rune extraction. After a rune is built, its effect is recomputed from the
 * extracted effect, saved under the "Rune" change reason, and normalized for stacking. Before the
 * source item is reduced, one case of single-enchantment legendary or set items is handled here
 * instead of by EpicLoot.
 */
using System;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.CraftingV2.EnchantingUIController))]
internal static class RuneOperations
{
    private static readonly Action<string, Action> WithReason = AccessTools.MethodDelegate<Action<string, Action>>(AccessTools.Method(typeof(API), "WithChangeReason", new[] { typeof(string), typeof(Action) }));

    [HarmonyPostfix, HarmonyPatch("BuildEnchantedRune")]
    private static void ExtractedRunePower(ItemDrop.ItemData selectedItem, int targetEnchant, float powerModifier, ItemDrop.ItemData __result)
    {
        if (__result == null) return;
        // Effects[targetEnchant] of the source item is the enchantment just copied into the rune.
        MagicItemEffect extracted = selectedItem.GetMagicItem().Effects[targetEnchant];
        MagicItem rune = __result.GetMagicItem();
        RuneExtractionPower.Extract(extracted, rune.Effects[0], powerModifier);
        WithReason("Rune", () => ItemDataExtensions.SaveMagicItem(__result, rune));
        RuneStacks.Normalize(__result);
    }

    [HarmonyPrefix, HarmonyPatch("ReduceItemAfterRuneExtract")]
    private static bool PreserveExtractedItem(ItemDrop.ItemData item, int targetEnchant, bool reduceRarity)
    {
        MagicItem magic = item.GetMagicItem();
        // EpicLoot's reduction runs unless this is a socketless legendary or set item whose only
        // effect, index 0, is being extracted; && binds tighter than ||, so an item with neither
        // ID also runs it.
        if (magic == null || targetEnchant != 0 || magic.Effects.Count != 1 || magic.SocketCount > 0 || magic.Sockets.Count > 0 || String.IsNullOrEmpty(magic.LegendaryID) && String.IsNullOrEmpty(magic.SetID)) return true;
        magic.RemoveEffectAt(0);
        // Rarity drops one step, and never below Magic.
        if (reduceRarity && magic.Rarity > ItemRarity.Magic) --magic.Rarity;
        WithReason("Rune", () => ItemDataExtensions.SaveMagicItem(item, magic));
        // Returning false skips EpicLoot's own reduction.
        return false;
    }
}
