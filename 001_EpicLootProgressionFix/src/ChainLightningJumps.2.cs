/*
 * Replaces EpicLoot's chain lightning trigger with a spawned ChainLightning area effect whose
 * chain chance is fixed at 0.8, and holds that chance while the effect runs. Strike builds the
 * effect and tags its HitData in a weak table. RollChainChance and IsChain then recognise tagged
 * effects by that exact HitData object.
 */
using HitSource = EpicLoot.src.Magic.MagicItemEffects.Helpers.HitSource;
using EpicLoot;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ChainLightningJumps
{
    private const float ChainChance = 0.8f;
    private static readonly AccessTools.FieldRef<Aoe, HitData> SettingsOf =
        AccessTools.FieldRefAccess<Aoe, HitData>("m_hitData");
    private static readonly AccessTools.FieldRef<Aoe, float> ChainChanceOf =
        AccessTools.FieldRefAccess<Aoe, float>("m_chainChance");
    private static readonly AccessTools.FieldRef<Aoe, int> StatusEffectOf =
        AccessTools.FieldRefAccess<Aoe, int>("m_statusEffectHash");
    /// <summary>
    /// Keyed by the HitData object itself, so only the instance that Strike stores marks an Aoe as
    /// this chain lightning.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, object> Chains = [];
    private static readonly object Chain = new();

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.ChainLightning), nameof(
        EpicLoot.MagicItemEffects.ChainLightning.TriggerChainLightningEffect)), HarmonyPrefix]
    private static bool Strike(Character target, Player player)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("ChainLightning");
        Aoe? aoe = prefab == null ? null :
            UnityEngine.Object.Instantiate(prefab, RangedHitConfirmation.Position(target),
                Quaternion.identity).GetComponent<Aoe>();
        // Returning false skips EpicLoot's own effect even when no Aoe could be made, so in that
        // case the proc does nothing.
        if (aoe == null)
            return false;
        HitSource.MarkBonusSource(aoe.gameObject);
        GameFields.AoeOwner(aoe) = player;
        ChainChanceOf(aoe) = ChainChance;
        aoe.m_chainStartChanceFalloff = ChainChance;
        // Scales the prefab's lightning damage by the player's ChainLightning value read with a
        // 0.01 scale; if that returns 0.5, a base of 20 becomes 10.
        aoe.m_damage.m_lightning *= player.GetTotalActiveMagicEffectValue(
            EpicLoot.MagicEffectType.ChainLightning, 0.01f);
        // The hit settings are copied from the Aoe's own fields, so the effect hits with the
        // adjusted damage.
        HitData hit = new()
        {
            m_damage = aoe.m_damage,
            m_blockable = aoe.m_blockable,
            m_dodgeable = aoe.m_dodgeable,
            m_pushForce = aoe.m_attackForce,
            m_backstabBonus = aoe.m_backstabBonus,
            m_statusEffectHash = StatusEffectOf(aoe),
            m_toolTier = (short)aoe.m_toolTier,
            m_skill = Skills.SkillType.All,
        };
        SettingsOf(aoe) = hit;
        Chains.Add(hit, Chain);
        return false;
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.CustomFixedUpdate)), HarmonyPrefix]
    private static void RollChainChance(Aoe __instance)
    {
        // Runs before each update. Only a tagged effect with a chain object and a positive start
        // chance is reset to 0.8, so a chance that is already 0 stays stopped.
        if (__instance.m_chainStartChance > 0f &&
            __instance.m_chainObj != null && IsChain(__instance))
            __instance.m_chainStartChance = ChainChanceOf(__instance);
    }

    internal static bool IsChain(Aoe aoe) => SettingsOf(aoe) is { } hit && Chains.TryGetValue(hit, out _);
}
