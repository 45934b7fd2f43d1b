/*
 * Keeps auto-pickup working while the player moves. The prefix estimates the player's velocity
 * from positions at consecutive fixed steps, and the transpiler routes the item-moving position
 * writes in AutoPickup through Pull, which adds the part of that velocity along the pull. The
 * postfix enlarges the collider buffer whenever its last slot was filled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class AutoPickupReach
    {
        private const float MaximumFollowSpeed = 50f;

        private static Player sampled;
        private static Vector3 sampledPosition;
        private static Vector3 playerVelocity;
        private static float sampledTime;

        private static void Prefix(Player __instance)
        {
            Vector3 position = __instance.transform.position;
            float time = Time.fixedTime;
            float elapsed = time - sampledTime;
            playerVelocity = Vector3.zero;
            if (__instance.IsTeleporting())
            {
                sampled = null;
                return;
            }
            // A sample counts only for the same player within 1.5 fixed steps. For example, moving
            // 0.1 in 0.02 s gives 5 units/s, and any speed above 50 is discarded.
            if (__instance == sampled && elapsed > 0f && elapsed < Time.fixedDeltaTime * 1.5f)
            {
                playerVelocity = (position - sampledPosition) / elapsed;
                if (playerVelocity.sqrMagnitude > MaximumFollowSpeed * MaximumFollowSpeed)
                {
                    playerVelocity = Vector3.zero;
                }
            }
            sampled = __instance;
            sampledPosition = position;
            sampledTime = time;
        }

        private static void Postfix(ref Collider[] ___m_colliders)
        {
            // A filled last slot means the results may have been cut off, so the next call gets a
            // buffer four times larger.
            if (___m_colliders.Length != 0 && ___m_colliders[___m_colliders.Length - 1] != null)
            {
                ___m_colliders = new Collider[___m_colliders.Length * 4];
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(AccessTools.PropertySetter(typeof(Transform), "position")),
                AccessTools.Method(typeof(AutoPickupReach), nameof(Pull)),
                2,
                "Valheim's auto pickup no longer moves items as expected.");
        }

        /// <summary>
        /// Offset is the step the game wanted, and approach is the player's speed along that step.
        /// For example, with a 0.5 step, approach 5 and a 0.02 fixed step, the item moves an extra
        /// 0.1 in the same direction. Non-kinematic bodies have their velocity zeroed so physics
        /// does not add movement of its own.
        /// </summary>
        private static void Pull(Transform transform, Vector3 position)
        {
            Vector3 offset = position - transform.position;
            float distance = offset.magnitude;
            if (distance > 0f)
            {
                float approach = Vector3.Dot(playerVelocity, offset) / distance;
                if (approach > 0f)
                {
                    position += offset * (approach * Time.fixedDeltaTime / distance);
                }
            }
            transform.position = position;
            Rigidbody body = transform.GetComponent<Rigidbody>();
            if (body && !body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
            }
        }
    }
}
