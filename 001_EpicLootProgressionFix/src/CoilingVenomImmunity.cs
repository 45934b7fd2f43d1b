/*
 * Before a hit from the local player lands on a poison-immune character, works out the poison that
 * CoilingVenom would have added. It scales blunt, slash and pierce back to their size before the
 * split and removes that poison, keeping any beyond it. Bonus hits, other attackers and targets
 * not immune to poison are left alone.
 */
using AccessTools = HarmonyLib.AccessTools;
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Coiling Venom turns part of the local player's physical damage into poison. Against
// a target immune to poison that share would be lost, so it is returned to the
// physical damage.
internal static class CoilingVenomImmunity
{
    // Allows for rounding when matching the poison Coiling Venom added.
    private const float Tolerance = 0.01f;

    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Character), nameof(Character.Damage)),
            prefix: new HarmonyMethod(typeof(CoilingVenomImmunity), nameof(RestorePhysicalDamage)) { priority = Priority.First }
        );
    }

    private static void RestorePhysicalDamage(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (hit == null || !player || HitSource.IsBonusHit || hit.GetAttacker() != player) return;
        HitData.DamageModifier poison = __instance.GetDamageModifiers().m_poison;
        if (poison != HitData.DamageModifier.Immune) return;

        // The clamped effect value is the fraction of physical damage that was turned into poison.
        float venom = Mathf.Clamp01(player.GetTotalActiveMagicEffectValue(MagicEffectType.CoilingVenom, 0.01f));
        float physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
        if (venom <= 0f || venom >= 1f || physical <= 0f) return;

        // What remains is (1 - venom) of the original physical damage, so the poison added was
        // physical × venom / (1 - venom); with venom 0.25 and 30 physical, that is 10 poison out
        // of an original 40.
        float added = physical * venom / (1f - venom);
        // Less poison than that leaves the hit untouched.
        if (hit.m_damage.m_poison < added - Tolerance) return;

        // The physical share moved into poison is given back.
        float boost = 1f / (1f - venom);
        hit.m_damage.m_blunt *= boost;
        hit.m_damage.m_slash *= boost;
        hit.m_damage.m_pierce *= boost;
        float rest = hit.m_damage.m_poison - added;
        // A leftover within Tolerance is treated as rounding and zeroed.
        hit.m_damage.m_poison = rest > Tolerance ? rest : 0f;
    }
}
