/*
 * Initialize hooks two EpicLoot mead methods and throws if either cannot be found. The postfix on
 * ModifyMead shortens the duration of restoring meads by the DecreaseMeadCooldown amount. The
 * prefix on the potion-efficiency consume postfix skips that postfix for restoring meads, so it
 * acts only on lasting effects. Both hooks judge a mead by its ObjectDB prefab rather than by a
 * possibly modified instance.
 */
using System;
using EpicLoot;
using EpicLoot.Magic;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class MeadCooldown
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        var modify = AccessTools.Method(typeof(EpicLoot.Magic.MagicItemEffects.ModifyMeads), nameof(EpicLoot.Magic.MagicItemEffects.ModifyMeads.ModifyMead));
        var drink = AccessTools.Method(AccessTools.Inner(AccessTools.Inner(
                AccessTools.TypeByName("EpicLoot.src.Magic.MagicItemEffects.Shards.PotionEfficiencies"), "PotionEfficacy"),
            "Player_ConsumeItem_Patch"), "Postfix");
        if (modify == null || drink == null) throw new InvalidOperationException("EpicLoot's mead effects moved.");
        harmony.Patch(modify, postfix: new HarmonyMethod(typeof(MeadCooldown), nameof(ShortenCooldown)));
        harmony.Patch(drink, prefix: new HarmonyMethod(typeof(MeadCooldown), nameof(LastingEffectsOnly)));
    }

    /// <summary>
    /// An effect counts as restoring only if it is an SE_Stats with positive health, stamina or
    /// eitr over time.
    /// </summary>
    internal static bool Restores(StatusEffect effect) =>
        effect is SE_Stats stats &&
        (stats.m_healthOverTime > 0f || stats.m_staminaOverTime > 0f || stats.m_eitrOverTime > 0f);

    private static StatusEffect Prefab(StatusEffect effect) =>
        ObjectDB.instance.GetStatusEffect(effect.NameHash()) ?? effect;

    private static void ShortenCooldown(StatusEffect original, ref StatusEffect __result)
    {
        Player player = Player.m_localPlayer;
        if (player == null || original == null || __result is not SE_Stats stats) return;
        StatusEffect prefab = Prefab(original);
        if (!Restores(prefab) || !player.HasActiveMagicEffect(MagicEffectType.DecreaseMeadCooldown, out float reduction))
            return;
        // The new duration is derived from the prefab's ttl, not the current one, so repeated
        // calls don't compound. For example, 120 s with a 0.25 reduction gives 90 s, and a
        // reduction of 1 or more gives 0.
        float ttl = prefab.m_ttl * Mathf.Clamp01(1f - reduction);
        if (Mathf.Approximately(stats.m_ttl, ttl)) return;
        // Cloning before the write keeps the prefab and the caller's original effect from carrying
        // the shortened ttl into later uses.
        if (ReferenceEquals(stats, prefab) || ReferenceEquals(stats, original))
            __result = stats = (SE_Stats)stats.Clone();
        stats.m_ttl = ttl;
    }

    /// <summary>
    /// Returning false skips the original consume postfix for restoring meads. Items with no
    /// consume effect let it run.
    /// </summary>
    private static bool LastingEffectsOnly(ItemDrop.ItemData item) =>
        item?.m_shared?.m_consumeStatusEffect == null || !Restores(Prefab(item.m_shared.m_consumeStatusEffect));
}
