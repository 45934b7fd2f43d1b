/*
 * After a cart attaches, its hitch joint's linear limit spring is set to four times the cart's
 * spring, with double its damping.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Vagon), nameof(Vagon.AttachTo))]
static class CartHitch
{
    internal static readonly AccessTools.FieldRef<Vagon, ConfigurableJoint>
      Joint = AccessTools.FieldRefAccess<Vagon, ConfigurableJoint>("m_attachJoin");

    private const float SpringFactor = 4;
    private const float DamperFactor = 2;

    private static void Postfix(Vagon __instance)
    {
        // The pattern match rules out null, and the second test rules out a destroyed Unity joint.
        if (Joint(__instance) is {} joint && joint)
        {
            var limit = joint.linearLimitSpring;
            limit.spring = __instance.m_spring * SpringFactor;
            limit.damper = __instance.m_springDamping * DamperFactor;
            joint.linearLimitSpring = limit;
        }
    }
}
