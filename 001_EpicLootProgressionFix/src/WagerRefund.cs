/*
 * Refunds a Wager stake when the staked hit kills its target, and replaces Wager.OnDamageDealt.
 * The ModifyOutgoingHit postfix stores three things in static fields: the staked hit, the target's
 * health and whether a sneak attack bonus applies. RefundKill consumes them once. For targets not
 * owned locally, LandingDamage predicts the damage by replaying resistances, armor and scaling on
 * a clone.
 */
using System;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Measure the actual landing hit, including physical/elemental damage, HP and
// AC, without copying Valheim's random crit/parry/block roll.
[HarmonyPatch]
internal static class WagerRefund
{
  private static readonly AccessTools.FieldRef<HitData> StakedHit = AccessTools
    .StaticFieldRefAccess<HitData>(AccessTools.Field(typeof(Wager), "stakedHit"));

  private static readonly AccessTools.FieldRef<int> StakedCoins = AccessTools
    .StaticFieldRefAccess<int>(AccessTools.Field(typeof(Wager), "stakedCoins"));

  private static readonly Action<Player, int> Refund = AccessTools.MethodDelegate<Action<Player, int>>(
    AccessTools.Method(typeof(Wager).Assembly.GetType("EpicLoot.General.CoinPurse"), "Refund"));

  private static readonly Func<Character, short, WeakSpot> WeakSpotOf = AccessTools
    .MethodDelegate<Func<Character, short, WeakSpot>>(
      AccessTools.Method(typeof(Character), nameof(Character.GetWeakSpot)));

  private static readonly ConditionalWeakTable<Character, StrongBox<float>> SneakAttackTimes = new();
  private static HitData measuredHit;
  private static float healthBeforeHit;
  private static bool sneakAttack;

  [HarmonyPatch(typeof(Wager), nameof(Wager.ModifyOutgoingHit))]
  [HarmonyPostfix]
  private static void RecordHealth(Character __0, HitData hit, Character attacker)
  {
    if (hit == null || __0 == null) return;

    // Measure Valheim's projectile HitData, not the Wager suppress-magic clone.
    bool wouldPayBackstab = !__0.IsOwner() && TakesSneakAttackBonus(__0, hit, attacker);
    // The sneak attack check above runs for every target not owned here, before this test. Its
    // timer and volley records therefore update for unstaked hits too.
    if (!ReferenceEquals(hit, StakedHit())) return;

    measuredHit = hit;
    healthBeforeHit = __0.GetHealth();
    sneakAttack = wouldPayBackstab;
  }

  private static bool TakesSneakAttackBonus(Character target, HitData hit, Character attacker)
  {
    var ai = target.GetBaseAI();
    bool repeated = VolleySneakAttack.Continues(target, hit);
    // Mirrors the game's checks: no AI, an alerted target outside a volley chain, or a bonus not
    // above 1 (NaN included) pays nothing.
    if (ai == null || ai.IsAlerted() && !repeated || !(hit.m_backstabBonus > 1f)) return false;
    if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs) &&
      attacker != null && ai.CanSeeTarget(attacker)) return false;

    var value = SneakAttackTimes.GetValue(target,
      _ => new StrongBox<float>(float.NegativeInfinity));
    // Outside a chain, each target pays at most once per 300 seconds. A bonus at 100 blocks
    // another until after 400. Chained hits skip this check and restamp the time.
    if (!repeated && Time.time - value.Value <= 300f) return false;
    value.Value = Time.time;
    VolleySneakAttack.Record(target, hit);
    return true;
  }

  [HarmonyPatch(typeof(Wager), nameof(Wager.OnDamageDealt))]
  [HarmonyPrefix]
  private static bool RefundKill(Character __0, HitData hit)
  {
    HitData staked = StakedHit();
    int coins = StakedCoins();
    bool measured = measuredHit != null && ReferenceEquals(measuredHit, hit);
    // Cleared before any check, so a stake can't be settled twice, whether it wins or loses.
    StakedHit() = null;
    StakedCoins() = 0;
    measuredHit = null;

    if (coins > 0 && staked != null && ReferenceEquals(staked, hit) &&
      measured && __0 != null && Kills(__0, hit))
      Refund(Player.m_localPlayer, coins);
    // Returning false skips Wager's own OnDamageDealt.
    return false;
  }

  private static bool Kills(Character target, HitData hit)
  {
    // Zero, negative or NaN recorded health never counts as a kill.
    if (!(healthBeforeHit > 0f)) return false;

    // The attacker's simulation won't reveal owned-player health.
    return target.IsOwner() ? target.GetHealth() <= 0f
      : healthBeforeHit - LandingDamage(target, hit) <= 0f;
  }

  private static float LandingDamage(Character target, HitData hit)
  {
    // Works on a clone so the stored hit stays as it was recorded.
    HitData landing = hit.Clone();
    if (sneakAttack) landing.ApplyModifier(landing.m_backstabBonus);
    if (!target.IsPlayer() && target.IsStaggering()) landing.ApplyModifier(2f);

    landing.ApplyResistance(target.GetDamageModifiers(WeakSpotOf(target, landing.m_weakSpot)),
      out HitData.DamageModifier _);
    if (target.IsPlayer()) landing.ApplyArmor(target.GetBodyArmor());
    else if (Game.m_worldLevel > 0)
      landing.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
    // Poison, fire and spirit are zeroed after resistance and armor, so they add nothing to the
    // landing damage.
    landing.m_damage.m_poison = landing.m_damage.m_fire = landing.m_damage.m_spirit = 0f;
    if (!target.IsPlayer())
    {
      landing.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(target.transform.position));
      landing.ApplyModifier(Game.m_playerDamageRate);
    }

    float damage = landing.GetTotalDamage();
    // A total of 0.1 or less counts as none, so 0.08 damage can't finish a target at 0.05 health.
    return damage > 0.1f ? damage : 0f;
  }
}
