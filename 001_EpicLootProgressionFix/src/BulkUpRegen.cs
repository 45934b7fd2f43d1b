/*
 * Replaces both Epic Loot bulk-up calculations for the local player: with bulk-up active,
 * regeneration is reduced by the effect factor and bonus health is health times that factor.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using static EpicLoot.PlayerExtensions;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(BulkupEffect), nameof(BulkupEffect.GetHealthRegenWithBulkUp))]
static class BulkUpRegen
{
    private static bool Prefix(float regen, ref float __result)
    {
        __result = Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.BulkUp, out var factor)
          ? regen * (1 - factor)
          : regen;
        // Returning false skips the original method, so callers see only __result; without
        // bulk-up, bonus health is zero.
        return false;
    }

    [HarmonyPatch(typeof(BulkupEffect), nameof(BulkupEffect.GetAdditionalHealthWithBulkUp))]
    private static class AdditionalHealth
    {
        private static bool Prefix(float health, ref float __result)
        {
            __result = Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.BulkUp, out var factor)
              ? health * factor
              : 0;
            return false;
        }
    }
}
