/*
 * Lets EpicLoot's meteor and shocking-charge effects see a hit's damage without the crit and
 * double-damage multipliers. StrikeMultipliers records, per HitData, the product of the damage
 * ratios those two effects produced. BeforeStrikeMultipliers divides the hit by that factor while
 * each on-damage effect runs, then restores the saved damage. Required makes patching fail when
 * any target method cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class BonusHits
{
    private static IEnumerable<MethodBase> Required(params MethodBase[] methods)
    {
        if (methods.Any(method => method == null))
        {
            throw new InvalidOperationException("EpicLoot's crit, double damage, meteor or charge moved.");
        }

        return methods;
    }

    [HarmonyPatch]
    private static class StrikeMultipliers
    {
        /// <summary>
        /// ConditionalWeakTable ties each factor to its HitData without keeping the hit alive.
        /// </summary>
        internal static readonly ConditionalWeakTable<HitData, StrongBox<float>> Factors = new ConditionalWeakTable<HitData, StrongBox<float>>();

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Required(AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.ChanceToCritOnHit), nameof(EpicLoot.MagicItemEffects.Shards.ChanceToCritOnHit.ModifyOutgoingHit)), AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.ChanceDoubleDamage), nameof(EpicLoot.MagicItemEffects.Shards.ChanceDoubleDamage.ModifyOutgoingHit)));
        }

        private static void Prefix(HitData hit, out float __state)
        {
            __state = hit == null ? 0f : hit.GetTotalDamage();
        }

        private static void Postfix(HitData hit, float __state)
        {
            if (hit == null || !(__state > 0f))
            {
                return;
            }

            var total = hit.GetTotalDamage();
            // Unchanged or non-positive totals add nothing, which also keeps the factor away from
            // zero for the later division.
            if (total == __state || !(total > 0f))
            {
                return;
            }

            if (!Factors.TryGetValue(hit, out var factor))
            {
                factor = new StrongBox<float>(1f);
                Factors.Add(hit, factor);
            }

            // Factors compound: a crit taking 50 to 100 and a double taking 100 to 200 leave 4.
            factor.Value *= total / __state;
        }
    }

    [HarmonyPatch]
    private static class BeforeStrikeMultipliers
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Required(AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.MeteorSummoner), nameof(EpicLoot.MagicItemEffects.Shards.MeteorSummoner.OnDamageDealt)), AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.EikthyrShockingCharge), nameof(EpicLoot.MagicItemEffects.Shards.EikthyrShockingCharge.OnDamageDealt)));
        }

        private static void Prefix(HitData hit, out HitData.DamageTypes? __state)
        {
            __state = null;
            if (hit == null || !StrikeMultipliers.Factors.TryGetValue(hit, out var factor) || !(factor.Value > 0f))
            {
                return;
            }

            __state = hit.m_damage;
            // With a factor of 4, a 200-damage hit is scaled to 50 while the effect runs.
            hit.m_damage.Modify(1f / factor.Value);
        }

        /// <summary>
        /// As a finalizer this restores the saved damage even when the effect throws.
        /// </summary>
        private static void Finalizer(HitData hit, HitData.DamageTypes? __state)
        {
            if (hit != null && __state.HasValue)
            {
                hit.m_damage = __state.Value;
            }
        }
    }
}
