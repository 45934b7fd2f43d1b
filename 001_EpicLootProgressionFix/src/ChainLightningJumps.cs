/*
 * Replaces Epic Loot's chain lightning trigger. It spawns the ChainLightning area effect at the
 * target, owned by the player, with chain chance and falloff of 0.8 and lightning scaled by the
 * player's total chain lightning value. A hit snapshot becomes the effect's hit data and is
 * registered, so IsChain recognises these effects later. Each fixed update resets their start
 * chance to the stored chain chance.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using static EpicLoot.PlayerExtensions;

namespace EpicLootProgressionFix;

[HarmonyPatch]
static class ChainLightningJumps
{
    private static readonly AccessTools.FieldRef<Aoe, HitData> SettingsOf =
      AccessTools.FieldRefAccess<Aoe, HitData>("m_hitData");

    private static readonly AccessTools.FieldRef<Aoe, float> ChainChanceOf =
      AccessTools.FieldRefAccess<Aoe, float>("m_chainChance");

    private static readonly AccessTools.FieldRef<Aoe, int> StatusEffectOf =
      AccessTools.FieldRefAccess<Aoe, int>("m_statusEffectHash");

    /// <summary>
    /// Keys match by reference, and entries go with their HitData, so only snapshots made in Strike
    /// count as chains.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, object> Chains = new();
    private static readonly object Chain = new();

    [HarmonyPatch(typeof(ChainLightning), nameof(ChainLightning.TriggerChainLightningEffect))]
    [HarmonyPrefix]
    private static bool Strike(Character target, Player player)
    {
        // A missing prefab or Aoe component means no strike; either way, returning false skips the
        // original.
        var effect = ZNetScene.instance.GetPrefab("ChainLightning");

        var aoe = effect == null ? null : Object.Instantiate(effect,
          RangedHitConfirmation.Position(target), Quaternion.identity).GetComponent<Aoe>();

        if (aoe == null)
        {
            return false;
        }

        HitSource.MarkBonusSource(aoe.gameObject);
        GameFields.AoeOwner(aoe) = player;
        ChainChanceOf(aoe) = 0.8f;
        aoe.m_chainStartChanceFalloff = 0.8f;

        aoe.m_damage.m_lightning *=
          player.GetTotalActiveMagicEffectValue(MagicEffectType.ChainLightning);

        // The snapshot is taken after damage scaling, so it carries the scaled lightning.
        var snapshot = new HitData
        {
            m_damage = aoe.m_damage,
            m_blockable = aoe.m_blockable,
            m_dodgeable = aoe.m_dodgeable,
            m_pushForce = aoe.m_attackForce,
            m_backstabBonus = aoe.m_backstabBonus,
            m_statusEffectHash = StatusEffectOf(aoe),
            m_toolTier = (short) aoe.m_toolTier,
            m_skill = Skills.SkillType.All
        };

        SettingsOf(aoe) = snapshot;
        Chains.Add(snapshot, Chain);
        return false;
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.CustomFixedUpdate))]
    [HarmonyPrefix]
    private static void RollChainChance(Aoe __instance)
    {
        // Acts only while a start chance remains and a chain object is set.
        if (__instance.m_chainStartChance > 0 && __instance.m_chainObj != null &&
            IsChain(__instance))
        {
            __instance.m_chainStartChance = ChainChanceOf(__instance);
        }
    }

    internal static bool IsChain(Aoe aoe) =>
      SettingsOf(aoe) is {} hitData && Chains.TryGetValue(hitData, out _);
}
