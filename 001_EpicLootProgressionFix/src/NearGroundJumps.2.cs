/*
 * Lets the local player's double-jump effect treat being just above ground like standing on it.
 * Before Character.Jump, the prefix checks that the player is airborne, not grappling and near
 * ground. If so, it zeroes the time since last ground touch and saves the old value. The postfix
 * restores that value if Jump left the timer at zero.
 */
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
internal static class NearGroundJumps
{
    internal const float GroundRange = 1f;

    private static readonly AccessTools.FieldRef<Character, float> SinceGround =
        AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

    private static readonly AccessTools.FieldRef<Character, float> SinceJump =
        AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");

    private static readonly AccessTools.FieldRef<Character, bool> Touching =
        AccessTools.FieldRefAccess<Character, bool>("m_groundContact");

    private static readonly AccessTools.FieldRef<Character, CapsuleCollider> Body =
        AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

    private static readonly FieldInfo GroundMask = AccessTools.Field(typeof(Character), "s_groundRayMask");

    /// <summary>
    /// High priority runs this prefix before other Jump prefixes, so they already see the zeroed
    /// timer.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static void Prefix(Character __instance, out float __state)
    {
        // A value of -1 marks that nothing was changed, so the postfix leaves the timer alone.
        __state = -1f;
        if (__instance != Player.m_localPlayer || __instance.IsOnGround() ||
            GrapplingPoint.m_localGrappler != null) return;
        // Near ground means either reported ground contact, or, when not swimming, ground within
        // reach below and a ground touch more recent than the last jump.
        if (!(Touching(__instance) ||
              !__instance.IsSwimming() && SinceJump(__instance) > SinceGround(__instance) && GroundBelow(__instance))) return;
        if (!Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.DoubleJump)) return;
        __state = SinceGround(__instance);
        SinceGround(__instance) = 0f;
    }

    private static void Postfix(Character __instance, float __state)
    {
        // The saved time is restored only while the timer still reads the zero written in the
        // prefix, so any value Jump itself set is kept.
        if (__state >= 0f && SinceGround(__instance) == 0f) SinceGround(__instance) = __state;
    }

    private static bool GroundBelow(Character character)
    {
        // The sphere is slightly narrower than the collider and starts just above the feet. With a
        // 0.5 radius, it starts 0.55 above the position and travels 1.1 downward.
        float radius = Body(character).radius * 0.9f;
        return Physics.SphereCast(character.transform.position + Vector3.up * (radius + 0.1f), radius,
            Vector3.down, out _, GroundRange + 0.1f, (int)GroundMask.GetValue(null), QueryTriggerInteraction.Ignore);
    }
}
