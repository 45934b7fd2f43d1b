/*
 * Records how much the crit and double-damage effects scaled a hit, then divides that scale back
 * out while the meteor and charge effects read the same hit. A prefix and postfix pair on the
 * multiplier effects compares total damage before and after and multiplies the ratio into a
 * per-hit factor. The meteor and charge prefix reads that factor, shrinks the damage, and its
 * finalizer puts the saved damage back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>Keeps crit and double damage multipliers out of meteor and charge damage.</summary>
internal static class BonusHits
{
  /// <summary>
  /// Throws when any target did not resolve, so patching fails at startup instead of quietly
  /// patching fewer methods.
  /// </summary>
  private static IEnumerable<MethodBase> Required(params MethodBase[] methods)
  {
    if (methods.Any(method => method == null))
      throw new InvalidOperationException(
        "EpicLoot's crit, double damage, meteor or charge moved.");

    return methods;
  }

  [HarmonyPatch]
  private static class StrikeMultipliers
  {
    /// <summary>
    /// Keyed weakly by HitData, so an entry disappears with its hit; the boxed float is the running
    /// product of every multiplier applied to that hit.
    /// </summary>
    internal static readonly ConditionalWeakTable<HitData, StrongBox<float>> Factors = new();

    private static IEnumerable<MethodBase> TargetMethods() =>
      Required(AccessTools.Method(typeof(ChanceToCritOnHit), "ModifyOutgoingHit"),
        AccessTools.Method(typeof(ChanceDoubleDamage), "ModifyOutgoingHit"));

    private static void Prefix(HitData hit, out float __state) =>
      __state = hit == null ? 0f : hit.GetTotalDamage();

    private static void Postfix(HitData hit, float __state)
    {
      if (hit == null || __state <= 0f)
        return;

      float after = hit.GetTotalDamage();
      // An unchanged hit adds no factor, and a hit driven to zero would give a factor of zero that
      // could not be divided out later.
      if (after == __state || after <= 0f)
        return;

      if (!Factors.TryGetValue(hit, out var factor))
        Factors.Add(hit, factor = new StrongBox<float>(1f));

      // Example: a crit takes 100 to 200, giving a factor of 2; a double-damage roll then takes
      // 200 to 400, and the factor becomes 4.
      factor.Value *= after / __state;
    }
  }

  [HarmonyPatch]
  private static class BeforeStrikeMultipliers
  {
    private static IEnumerable<MethodBase> TargetMethods() =>
      Required(AccessTools.Method(typeof(MeteorSummoner), "OnDamageDealt"),
        AccessTools.Method(typeof(EikthyrShockingCharge), "OnDamageDealt"));

    private static void Prefix(HitData hit, out HitData.DamageTypes? __state)
    {
      __state = null;
      if (hit == null
          || !StrikeMultipliers.Factors.TryGetValue(hit, out var factor)
          || factor.Value <= 0f)
        return;

      __state = hit.m_damage;
      // With a factor of 4, 400 damage is scaled back to 100 while the meteor or charge effect
      // runs.
      hit.m_damage.Modify(1f / factor.Value);
    }

    /// <summary>
    /// A finalizer runs even when the patched method throws, so the hit always gets its full damage
    /// back.
    /// </summary>
    private static void Finalizer(HitData hit, HitData.DamageTypes? __state)
    {
      if (hit != null && __state.HasValue)
        hit.m_damage = __state.Value;
    }
  }
}
