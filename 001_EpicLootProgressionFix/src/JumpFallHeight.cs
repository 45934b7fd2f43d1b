using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// The local player's fall damage is computed from the highest airborne
    /// point: nothing up to a safe height that grows with jump skill, then
    /// rising linearly to full damage over the damage span.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
    internal static class JumpFallHeight
    {
        private const float UntrainedSafeHeight = 4f;
        private const float SkillSafeHeight = 4f;
        private const float DamageSpan = 16f;
        private const float MaxDamage = 100f;
        private static readonly AccessTools.FieldRef<Character, float> HighestPoint =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        internal static float SafeHeight(Player player) =>
            UntrainedSafeHeight + SkillSafeHeight * player.GetSkills().GetSkillFactor(Skills.SkillType.Jump);

        private static void Prefix(Character ___m_character, ref float baseDamage, ref float damage)
        {
            if (___m_character is not Player player || player != Player.m_localPlayer)
            {
                return;
            }

            var ascent = Mathf.Max(0f, HighestPoint(player) - player.transform.position.y);
            baseDamage = damage = Mathf.Clamp01((ascent - SafeHeight(player)) / DamageSpan) * MaxDamage;
        }
    }
}
