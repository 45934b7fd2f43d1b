/*
 * Replaces EpicLoot's movement-speed amount with a cached penalty term plus a freshly computed
 * bonus. The penalty term is worked out once per player from their magic gear and is dropped
 * whenever EpicLoot resets its equipment cache for that player or for all players.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // This keeps EpicLoot's exact equipment equation while eliminating repeated gear scans.
    [HarmonyPatch]
    static class EpicLootMovementCache
    {
        sealed class Equipment
        {
            /// <summary>
            /// The sum of the negated negative movement modifiers on magic gear that has
            /// RemoveSpeedPenalty. For example, modifiers of -0.05 and -0.1 give 0.15, and positive
            /// modifiers count as 0.
            /// </summary>
            internal float RemovedPenalty;
        }

        static ConditionalWeakTable<Player, Equipment> Players = new();
        static readonly string LowHealthMovement = EpicLoot.MagicItemEffects.ModifyWithLowHealth.EffectNameWithLowHealth(EpicLoot.MagicEffectType.ModifyMovementSpeed);

        [HarmonyPrefix, HarmonyPatch(typeof(EpicLoot.MagicItemEffects.ModifyMovementSpeed), nameof(EpicLoot.MagicItemEffects.ModifyMovementSpeed.GetModifyMovementSpeedAmount))]
        static bool Movement(Player __0, ref float __result)
        {
            // Lets the original method run for a missing or destroyed player, or while
            // HandOverride.Active is set.
            if (!__0 || HandOverride.Active != null) return true;
            var data = Players.GetValue(__0, ReadEquipment);
            // Only the gear scan is cached. The bonus is recomputed on every call because the
            // low-health part can change at any time.
            __result = data.RemovedPenalty + SpeedBonus(__0);
            return false;
        }

        internal static float SpeedBonus(Player player)
        {
            var speed = EpicLoot.PlayerExtensions.GetTotalActiveMagicEffectValue(player, EpicLoot.MagicEffectType.ModifyMovementSpeed, 0.01f, null);
            if (EpicLoot.MagicItemEffects.ModifyWithLowHealth.PlayerHasLowHealth(player)) speed += EpicLoot.PlayerExtensions.GetTotalActiveMagicEffectValue(player, LowHealthMovement, 0.01f, null);
            return speed;
        }

        static Equipment ReadEquipment(Player player)
        {
            var result = new Equipment();
            foreach (var item in EpicLoot.PlayerExtensions.GetMagicEquipment(player))
                if (item != null && EpicLoot.ItemDataExtensions.HasMagicEffect(item, EpicLoot.MagicEffectType.RemoveSpeedPenalty, true)) result.RemovedPenalty -= Mathf.Clamp(item.m_shared.m_movementModifier, float.MinValue, 0f);
            return result;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EpicLoot.EquipmentEffectCache), nameof(EpicLoot.EquipmentEffectCache.Reset))]
        static void Changed(Player player)
        {
            if (player) Players.Remove(player);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(EpicLoot.EquipmentEffectCache), nameof(EpicLoot.EquipmentEffectCache.ResetAll))]
        static void ChangedAll() => Players = new ConditionalWeakTable<Player, Equipment>();
    }
}
