/*
 * Moves physical damage into elemental types, using EpicLoot's on-block conversion, for a hit the
 * local player is about to block. WillBlock predicts the block from the hit and the humanoid's
 * state. ConvertBeforeBlock, called from BlockAfterArmor's prefix, does the conversion.
 * GeneralConversionOnly stops EpicLoot's incoming conversion for blocked hits.
 * NoFeintWhileBlocking keeps EpicLoot's avoid check from cancelling such a hit.
 */
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class BlockedHits
{
    internal static bool WillBlock(Character character, HitData hit)
    {
        // A block is predicted when the hit is blockable and the humanoid is blocking. The hit
        // must also travel against the facing direction, so the dot product is at most 0. Finally,
        // something must be held to block with.
        return character is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking() &&
               Vector3.Dot(hit.m_dir, humanoid.transform.forward) <= 0f && CurrentBlocker(humanoid) != null;
    }

    internal static readonly System.Func<Humanoid, ItemDrop.ItemData> CurrentBlocker = AccessTools.MethodDelegate<System.Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker)));
    private static readonly System.Func<Player, string, float, float> Unresisted = AccessTools.MethodDelegate<System.Func<Player, string, float, float>>(AccessTools.Method(typeof(EpicLoot.MagicItemEffects.ModifyResistance), nameof(EpicLoot.MagicItemEffects.ModifyResistance.GetCappedResistanceValue)));

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.Shards.IncomingPhysicalConversion), nameof(EpicLoot.MagicItemEffects.Shards.IncomingPhysicalConversion.ModifyIncoming))]
    [HarmonyPrefix]
    private static bool GeneralConversionOnly(bool IsBlocked)
    {
        return !IsBlocked;
    }

    internal static void ConvertBeforeBlock(Player player, HitData hit)
    {
        if (player != Player.m_localPlayer || !WillBlock(player, hit))
        {
            return;
        }

        var fire = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToFireOnBlock, 0.01f, null);
        var frost = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToFrostOnBlock, 0.01f, null);
        var poison = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToPoisonOnBlock, 0.01f, null);
        var lightning = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToLightningOnBlock, 0.01f, null);
        var total = fire + frost + poison + lightning;
        var physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
        if (total <= 0f || physical <= 0f)
        {
            return;
        }

        // Gives the fraction of physical damage left after the player's outgoing conversions: 30%
        // to fire and 20% to frost leave 0.5.
        var outgoing = 1f - player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToFire, 0.01f, null) -
                       player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToFrost, 0.01f, null) -
                       player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToPoison, 0.01f, null) -
                       player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.PhysToLightning, 0.01f, null);
        if (outgoing <= 0f)
        {
            return;
        }

        // The on-block total is divided by that remainder and capped at 1: 0.2 on block with 0.5
        // left gives a share of 0.4.
        var share = Mathf.Min(1f, total / outgoing);
        var physicalBonus = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.AddPhysicalResistancePercentage, 0.01f, null);
        float Unreduced(float damage, string effect)
        {
            var resistance = Unresisted(player, effect, physicalBonus);
            // Dividing by the capped resistance multiplier gives the damage before that
            // resistance; a multiplier of 0 or less yields 0 instead of dividing by zero.
            return resistance > 0f ? damage / resistance : 0f;
        }

        // Scales the share by 1/total so each element's own value below takes its part. With 100
        // physical, share 0.4, fire 0.15 and frost 0.05, this gives 200, so fire gets 30 and frost
        // 10, before their multipliers.
        var resistedPhysical = (Unreduced(hit.m_damage.m_blunt, EpicLoot.MagicEffectType.AddBluntResistancePercentage) +
                                Unreduced(hit.m_damage.m_slash, EpicLoot.MagicEffectType.AddSlashingResistancePercentage) +
                                Unreduced(hit.m_damage.m_pierce, EpicLoot.MagicEffectType.AddPiercingResistancePercentage)) *
                               share / total;
        var elementalBonus = player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.AddElementalResistancePercentage, 0.01f, null);
        hit.m_damage.m_fire += resistedPhysical * fire * Unresisted(player, EpicLoot.MagicEffectType.AddFireResistancePercentage, elementalBonus);
        hit.m_damage.m_frost += resistedPhysical * frost * Unresisted(player, EpicLoot.MagicEffectType.AddFrostResistancePercentage, elementalBonus);
        hit.m_damage.m_poison += resistedPhysical * poison * Unresisted(player, EpicLoot.MagicEffectType.AddPoisonResistancePercentage, elementalBonus);
        hit.m_damage.m_lightning += resistedPhysical * lightning * Unresisted(player, EpicLoot.MagicEffectType.AddLightningResistancePercentage, elementalBonus);
        // Only the converted share leaves the physical types; with share 0.4 each keeps 60%.
        hit.m_damage.m_blunt *= 1f - share;
        hit.m_damage.m_slash *= 1f - share;
        hit.m_damage.m_pierce *= 1f - share;
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.AvoidDamageTaken_Character_RPC_Damage_Patch), nameof(EpicLoot.MagicItemEffects.AvoidDamageTaken_Character_RPC_Damage_Patch.ShouldTakeDamage))]
    private static class NoFeintWhileBlocking
    {
        private static bool Prefix(Character __0, HitData hit, ref bool __result)
        {
            // Null hits, hits that will not be blocked and characters without stamina keep
            // EpicLoot's own decision.
            if (hit == null || !WillBlock(__0, hit) || !__0.HaveStamina(0f))
            {
                return true;
            }

            // Returning true without running EpicLoot's check means the hit is never avoided, so
            // it reaches the block.
            __result = true;
            return false;
        }
    }
}
