/*
 * Replaces GetAvailableEffects to list the enchantments that could take one slot's place.
 * Requirements are judged as if that slot's effect were gone and durability were as the item was
 * made. Both changes are undone in a finally block, so the item and its shared data look unchanged
 * to callers even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using static HarmonyLib.AccessTools;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.GetAvailableEffects))]
    internal static class RestoreEffectAfterPreview
    {
        internal static readonly Func<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> CloneShared =
            MethodDelegate<Func<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>>(
                Method(typeof(Indestructible), "Clone"));

        private static bool Prefix(
            ItemDrop.ItemData itemData,
            MagicItem magicItem,
            int ignoreEffectIndex,
            bool checklootroll,
            bool checkaugment,
            bool checkruneroll,
            ref List<MagicItemEffectDefinition> __result)
        {
            var shared = itemData.m_shared;
            MagicItemEffect removed = null;
            // Out-of-range indexes, including -1, leave every effect in place.
            if (ignoreEffectIndex >= 0 && ignoreEffectIndex < magicItem.Effects.Count)
            {
                removed = magicItem.Effects[ignoreEffectIndex];
                magicItem.Effects.RemoveAt(ignoreEffectIndex);
            }

            try
            {
                // When durability is off only because the ignored effect was Indestructible, a
                // clone with durability on is swapped in. The preview therefore never writes to
                // the shared data object itself.
                if (!shared.m_useDurability &&
                    !magicItem.Effects.Any(effect => effect.EffectType == MagicEffectType.Indestructible) &&
                    Indestructible.OriginallyUsesDurability(itemData))
                {
                    itemData.m_shared = CloneShared(shared);
                    itemData.m_shared.m_useDurability = true;
                }

                // This is built at most once, on the first definition that passes the earlier
                // checks.
                AffixReplacements.Retained retained = null;
                __result = MagicItemEffectDefinitions.AllDefinitions.Values.Where(definition =>
                    definition.CheckRequirements(itemData, magicItem, checklootroll, checkaugment, checkruneroll) &&
                    !EnchantCostsHelper.EffectIsDeprecated(definition) &&
                    AffixReplacements.PreservesRequirements(
                        itemData,
                        retained ?? (retained = new(itemData, magicItem, removed?.EffectType)),
                        definition) &&
                    EnchantmentApplicability.DeadReason(itemData, magicItem, definition.Type) == null &&
                    (checkruneroll || ModifyWithLowHealth.MayRoll(definition.Type))).ToList();
            }
            finally
            {
                itemData.m_shared = shared;
                if (removed is not null)
                {
                    magicItem.Effects.Insert(ignoreEffectIndex, removed);
                }
            }

            // The ignored effect is offered again even if its own requirements now fail, as long
            // as it is not deprecated, not dead on this item, and allowed to roll.
            if (removed is not null &&
                MagicItemEffectDefinitions.AllDefinitions.TryGetValue(removed.EffectType, out var omitted) &&
                !__result.Contains(omitted) &&
                !EnchantCostsHelper.EffectIsDeprecated(omitted) &&
                EnchantmentApplicability.DeadReason(itemData, magicItem, omitted.Type) == null &&
                (checkruneroll || ModifyWithLowHealth.MayRoll(omitted.Type)))
            {
                __result.Add(omitted);
            }

            // Returning false skips the original method, leaving __result as built here.
            return false;
        }
    }
}
