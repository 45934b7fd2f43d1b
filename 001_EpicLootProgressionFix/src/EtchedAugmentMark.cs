/*
 * Adjusts a MagicItem's augment bookkeeping right after the enchanting UI sets an etched effect.
 */
using EpicLoot;
using EpicLoot.CraftingV2;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// After an effect is etched onto an item, drops that effect's index from the item's augmented marks, so the
/// etched slot is no longer counted as augmented.
/// </summary>
[HarmonyPatch(typeof(EnchantingUIController), nameof(EnchantingUIController.SetEtchedEffect))]
internal static class EtchedAugmentMark
{
	private static void Postfix(MagicItem __0, int __1)
	{
		// __0 is the item and __1 the etched index. The single index field is reset to -1 only if
		// it matches.
		__0.AugmentedEffectIndices.RemoveAll(index => index == __1);
		if (__0.AugmentedEffectIndex == __1) __0.AugmentedEffectIndex = -1;
	}
}
