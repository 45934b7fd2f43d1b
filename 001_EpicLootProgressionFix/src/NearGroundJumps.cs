/*
 * Lets the local player with the double-jump magic effect jump as if grounded while hovering up to
 * GroundRange above the ground. The prefix on Character.Jump zeroes the ground-touch timer and
 * keeps its old value in __state. The postfix puts that value back. A __state of -1 means the
 * prefix changed nothing.
 */
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
internal static class NearGroundJumps
{
    private static readonly AccessTools.FieldRef<Character, float> SinceGround =
        AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

    private static readonly AccessTools.FieldRef<Character, float> SinceJump =
        AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");

    private static readonly AccessTools.FieldRef<Character, bool> Touching =
        AccessTools.FieldRefAccess<Character, bool>("m_groundContact");

    private static readonly FieldInfo GroundMask =
        AccessTools.Field(typeof(Character), "s_groundRayMask");

    internal const float GroundRange = 1;

    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, out float __state)
    {
        __state = -1;
        // Other characters, characters already on the ground and an active grapple all leave the
        // jump untouched.
        if (__instance != Player.m_localPlayer || __instance.IsOnGround() ||
            GrapplingPoint.m_localGrappler != null)
        {
            return;
        }

        // Swimming rules out the sphere cast. Without a ground-contact flag, the ground timer must
        // also be smaller than the jump timer.
        bool contact = Touching(__instance) || !__instance.IsSwimming() &&
            SinceJump(__instance) > SinceGround(__instance) && GroundBelow(__instance);
        if (!contact ||
            !Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.DoubleJump))
        {
            return;
        }

        __state = SinceGround(__instance);
        SinceGround(__instance) = 0;
    }

    private static void Postfix(Character __instance, float __state)
    {
        // A nonzero value means Jump set the timer itself, so that value is left as it is.
        if (__state >= 0 && SinceGround(__instance) == 0)
        {
            SinceGround(__instance) = __state;
        }
    }

    private static bool GroundBelow(Character character)
    {
        // The sphere starts radius + 0.1 above the character's position and travels GroundRange +
        // 0.1 down, so its bottom sweeps from 0.1 above to 1.0 below the position. Trigger
        // colliders are ignored.
        float radius = GameFields.CharacterCollider(character).radius * 0.9f;
        return Physics.SphereCast(
            character.transform.position + (radius + 0.1f) * Vector3.up,
            radius, Vector3.down, out _, GroundRange + 0.1f,
            (int)GroundMask.GetValue(null),
            QueryTriggerInteraction.Ignore);
    }
}
