/*
 * Moves the MultiShot damage factor from EpicLoot's shot modification onto each projectile and
 * area effect. The prefix stores the factor and passes 1 to EpicLoot. Every Projectile and Aoe set
 * up during the burst then has its hit damage modified by the stored factor. The finalizer on
 * FireProjectileBurst resets the factor, even if the burst throws.
 */
using System.Collections.Generic;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using MultiShot = EpicLoot.MagicItemEffects.MultiShot;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class MultiShotDamage
{
    private static float cut = 1f;

    [HarmonyPatch(typeof(MultiShot), nameof(MultiShot.ModifyShot))]
    [HarmonyPrefix]
    private static void KeepSharedDamage(ref Dictionary<string, float> configuration, ref float damage)
    {
        // A Damage entry in the configuration overrides the damage argument. The dictionary is
        // copied before the entry is removed, so the caller's configuration keeps it.
        if (configuration != null && configuration.TryGetValue("Damage", out float damageBefore))
        {
            damage = damageBefore;
            configuration = new Dictionary<string, float>(configuration);
            configuration.Remove("Damage");
        }
        cut = damage;
        damage = 1f;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    [HarmonyPrefix]
    private static void CutProjectile(HitData hitData) => Cut(hitData);

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    [HarmonyPrefix]
    private static void CutArea(HitData hitData) => Cut(hitData);

    private static void Cut(HitData hitData)
    {
        // A factor of exactly 1 means no multishot factor is pending, so hits pass through
        // untouched.
        if (cut != 1f && hitData != null) hitData.m_damage.Modify(cut);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    [HarmonyFinalizer]
    private static void EndBurst() => cut = 1f;
}
