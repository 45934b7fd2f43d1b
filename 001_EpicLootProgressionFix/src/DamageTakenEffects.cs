/*
 * Keeps fall damage out of EpicLoot's damage-taken effects by prefixing its shared RPC damage
 * prefix, its post-armor postfix and the eitr barrier's absorb step.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;

namespace EpicLootProgressionFix;

internal static class DamageTakenEffects
{
  internal static void Initialize(IntegrationPatches harmony)
  {
    Assembly epicLoot = typeof(EpicLoot.MagicItemEffects.ModifyDamage).Assembly;
    MethodInfo rpc = AccessTools.Method(epicLoot.GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterRpcDamagePatch"), "Prefix");
    MethodInfo barrier = AccessTools.Method(epicLoot.GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedPlayerPostArmorDamagePatch"), "Postfix");
    // The types are found by name, so a missing one stops initialization rather than leaving falls
    // half handled.
    if (rpc is null || barrier is null) throw new InvalidOperationException("EpicLoot's damage-taken effects moved.");
    harmony.Patch(rpc, prefix: new(typeof(DamageTakenEffects), nameof(SkipFall)));
    harmony.Patch(barrier, prefix: new(typeof(DamageTakenEffects), nameof(NotForFalls)));
    harmony.Patch(
      AccessTools.Method(typeof(EpicLoot.MagicItemEffects.EitrBarrier), nameof(EpicLoot.MagicItemEffects.EitrBarrier.Absorb)),
      prefix: new HarmonyMethod(typeof(DamageTakenEffects), nameof(NotForFalls)));
  }

  private static bool SkipFall(HitData hit, ref bool __result)
  {
    if (hit is null || hit.m_hitType != HitData.HitType.Fall) return true;
    // Reports true as the skipped prefix's result, which for a Harmony prefix lets the damage
    // handling continue.
    __result = true;
    return false;
  }

  /// <summary>
  /// Null hits still run the patched method; only fall hits skip it.
  /// </summary>
  private static bool NotForFalls(HitData hit) => hit is null || hit.m_hitType != HitData.HitType.Fall;
}
