/*
 * Replaces Epic Loot's GetAvailableEffects. The effect at ignoreEffectIndex is taken out while the
 * definitions are filtered, and durability is judged as the item originally had it when no
 * remaining effect makes the item indestructible. The removed effect's definition is then added
 * back to the list so it can be chosen again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.GetAvailableEffects))]
    internal static class RestoreEffectAfterPreview
    {
        /// <summary>
        /// Indestructible's private Clone copies SharedData, so m_useDurability is set on a copy
        /// and not on the object the item held.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> CloneShared = AccessTools
            .MethodDelegate<Func<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>>(
                AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Indestructible), "Clone"));

        private static bool Prefix(ItemDrop.ItemData itemData, MagicItem magicItem, int ignoreEffectIndex,
            bool checklootroll, bool checkaugment, bool checkruneroll, ref List<MagicItemEffectDefinition> __result)
        {
            // Evaluate the available effects without the effect being replaced, then restore it and
            // offer it again.
            MagicItemEffect replaced = null;
            var shared = itemData.m_shared;
            // An out-of-range index removes nothing, so replaced stays null and nothing is added
            // back.
            if (ignoreEffectIndex >= 0 && ignoreEffectIndex < magicItem.Effects.Count)
            {
                replaced = magicItem.Effects[ignoreEffectIndex];
                magicItem.Effects.RemoveAt(ignoreEffectIndex);
            }
            try
            {
                // When no remaining effect makes the item indestructible, judge it with its original durability.
                if (!shared.m_useDurability &&
                    !magicItem.Effects.Any(effect => effect.EffectType == MagicEffectType.Indestructible) &&
                    EpicLoot.MagicItemEffects.Indestructible.OriginallyUsesDurability(itemData))
                {
                    itemData.m_shared = CloneShared(shared);
                    itemData.m_shared.m_useDurability = true;
                }
                __result = MagicItemEffectDefinitions.AllDefinitions.Values.Where(definition =>
                    definition.CheckRequirements(itemData, magicItem, checklootroll, checkaugment, checkruneroll) &&
                    !EpicLoot.Crafting.EnchantCostsHelper.EffectIsDeprecated(definition) &&
                    AffixReplacements.PreservesRequirements(itemData, magicItem, definition)).ToList();
            }
            finally
            {
                // Restoring in the finally leaves the item's shared data and effect list unchanged
                // even when a requirement check throws. The effect goes back at its original
                // index.
                itemData.m_shared = shared;
                if (replaced is not null)
                    magicItem.Effects.Insert(ignoreEffectIndex, replaced);
            }
            // A definition is appended only when it is known, not already offered and not
            // deprecated, so it appears once, at the end.
            if (replaced is not null && MagicItemEffectDefinitions.AllDefinitions.TryGetValue(replaced.EffectType, out var definition) &&
                !__result.Contains(definition) && !EpicLoot.Crafting.EnchantCostsHelper.EffectIsDeprecated(definition))
                __result.Add(definition);
            // Returning false skips the original method, so __result is the full answer.
            return false;
        }
    }
}
