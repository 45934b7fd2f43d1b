/*
 * Speeds up the local player's bow cycle through Harmony patches on the game and Epic Loot.
 * DrawAfterRelease opens a short aim window in aimBy when a shot stops releasing, and QuickerAim
 * reads that window each animation tick to hurry the transition into aiming. ShorterDraw rescales
 * the draw percentage against a shortened draw time, and FasterRelease doubles the bow fire
 * animation speed.
 */
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BowCycle
{
    // Speed of releasing the draw, compared to drawing it.
    internal const float ReleaseSpeed = 2f;
    // How much the full draw time is shortened, in seconds.
    internal const float Overlap = 0.3f;
    // The lowest value the draw can drop to.
    internal const float ShortestDraw = 0.46f;
    internal const float LongestRelease = 1f;
    /// <summary>
    /// Time until which QuickerAim may speed up the aim transition; -1 keeps the window closed
    /// until the first release ends.
    /// </summary>
    private static float aimBy = -1f;
    internal const float AimWindow = 0.5f;

    internal static bool IsBow(ItemDrop.ItemData weapon) =>
        weapon != null && weapon.m_shared.m_attack.m_bowDraw && weapon.m_shared.m_skillType == Skills.SkillType.Bows
            && weapon.m_shared.m_name != "$item_graplinghook";

    internal static float Speed(Player player)
    {
        // Each attack-speed effect the callback receives multiplies the fire-rate total: 0.2 and
        // 0.1 give 1.2 × 1.1 = 1.32.
        var speed = 1f + player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.ModifyFireRate);
        EpicLoot.MagicItemEffects.ModifyWithLowHealth.Apply(player, EpicLoot.MagicEffectType.ModifyAttackSpeed, effect =>
            speed *= 1f + player.GetTotalActiveMagicEffectValue(effect));
        return speed;
    }

    internal static bool Releasing(Player player)
    {
        var attack = GameFields.CurrentAttack(player);
        // Not releasing only when no unfinished attack with time under 1 remains and the
        // AttackCancel cooldown has passed.
        if (!player.InAttack() && (attack == null || attack.IsDone() || AttackTime(attack) >= 1f) && Time.time >= AttackCancel.AttackAllowedAt) return false;

        return true;
    }
    internal static readonly AccessTools.FieldRef<Humanoid, float> DrawTime = AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
    internal static readonly AccessTools.FieldRef<Attack, float> AttackTime = AccessTools.FieldRefAccess<Attack, float>("m_time");

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    private static class DrawAfterRelease
    {
        private static bool wasReleasing;
        private static bool Prefix(Player __instance, ItemDrop.ItemData weapon)
        {
            if (!BowCycle.IsBow(weapon)) return true;

            var isReleasing = BowCycle.Releasing(__instance);
            // The change from releasing to not releasing opens the aim window once per shot.
            if (wasReleasing && !isReleasing) BowCycle.aimBy = Time.time + BowCycle.AimWindow;
            wasReleasing = isReleasing;

            // Skips the game's draw update only while still releasing with no draw started and the
            // attack held, unless blocking, in a minor action or attached.
            return !isReleasing || BowCycle.DrawTime(__instance) != 0f || !GameFields.AttackHold(__instance) 
                || GameFields.Blocking(__instance) || __instance.InMinorAction() || __instance.IsAttached();
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    private static class QuickerAim
    {
        private static bool sped;
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            if (!ReferenceEquals(___m_character, Player.m_localPlayer) || !___m_animator) return;
            var player = Player.m_localPlayer;

            if (Time.time <= BowCycle.aimBy && !player.InAttack() && ___m_animator.IsInTransition(0) 
                && BowCycle.IsBow(player.GetCurrentWeapon()) && (GameFields.AttackHold(player) || BowCycle.DrawTime(player) > 0f))
            {
                ___m_animator.speed = BowCycle.ReleaseSpeed * BowCycle.Speed(player);
                sped = true;
            }
            else if (sped)
            {
                sped = false;
                // Leaves the speed to the attack animation when an attack has already begun.
                if (!player.InAttack()) ___m_animator.speed = 1f;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
    private static class ShorterDraw
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__result <= 0f || __instance is not Player player) return;
            var weapon = player.GetCurrentWeapon();
            if (!BowCycle.IsBow(weapon)) return;

            var vanilla = weapon.m_shared.m_attack.m_drawDurationMin;
            // Skill scales the draw from the base minimum down to a fifth of it; a base of 2.5 at
            // skill factor 0.5 gives 1.5.
            var full = Mathf.Lerp(vanilla, vanilla * 0.2f, player.GetSkillFactor(weapon.m_shared.m_skillType));
            if (full <= 0f) return;

            var quickdraw = player.HasActiveMagicEffect(EpicLoot.MagicEffectType.QuickDraw, out var value) ? 1f + value : 1f;
            // The outer Min keeps ShortestDraw from lengthening a draw already below it. A full
            // draw of 1.5 gives 1.2 without quick draw, and a 0.5 bonus gives (1.5 − 0.45) / 1.5 =
            // 0.7.
            var drawTime = Mathf.Min(full, Mathf.Max(full - BowCycle.Overlap * quickdraw, BowCycle.ShortestDraw)) / quickdraw;

            __result = Mathf.Clamp01(BowCycle.DrawTime(player) * BowCycle.Speed(player) / drawTime);
        }
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.ModifyMagicFireRate), "ModifyFireAnimationSpeed")]
    private static class FasterRelease
    {
        private static void Postfix(Character character, ref double __result)
        {
            if (character != Player.m_localPlayer || !character.InAttack()) return;
            if (BowCycle.IsBow(GameFields.CurrentAttack((Player)character)?.GetWeapon())) __result *= 2;
        }
    }
}
