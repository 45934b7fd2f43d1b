using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // On clients, remote Floating bodies (not fish, characters, ships, leviathans or pieces) are kept
    // kinematic only while their ZDO has no owner. While paused, a client sync step that brings no new
    // data revision and no change of position or rotation is skipped; otherwise the revision is recorded
    // and the regular sync runs. Once the ZDO has an owner, the body is released and woken up.
    internal static class RemoteFloatingBodies
    {
        private static readonly Dictionary<ZSyncTransform, uint?> Bodies = new Dictionary<ZSyncTransform, uint?>();

        private static bool Pause(ZSyncTransform sync, Rigidbody body, ZNetView view, ref bool kinematic, out uint? revision)
        {
            revision = null;
            if (!body || !Bodies.TryGetValue(sync, out revision) || !view.IsValid())
                return false;
            var pause = !view.GetZDO().HasOwner();
            if (body.isKinematic != pause)
            {
                body.isKinematic = pause;
                if (!pause)
                    body.WakeUp();
            }
            kinematic = pause;
            if (!pause)
                Bodies[sync] = null;
            return pause;
        }

        [HarmonyPatch(typeof(ZSyncTransform), "OnEnable")]
        private static class Register
        {
            private static void Postfix(ZSyncTransform __instance, Rigidbody ___m_body, bool ___m_isKinematicBody)
            {
                if (ZNet.instance == null || ZNet.instance.IsServer() || !___m_body || ___m_isKinematicBody)
                    return;
                var buoyant = __instance.GetComponent<Floating>() && !__instance.GetComponent<Fish>() && !__instance.GetComponent<Character>() &&
                    !__instance.GetComponent<Ship>() && !__instance.GetComponent<Leviathan>() && !__instance.GetComponent<Piece>();
                if (buoyant)
                    Bodies[__instance] = null;
            }
        }

        [HarmonyPatch(typeof(ZSyncTransform), "OnDisable")]
        private static class Unregister
        {
            private static void Postfix(ZSyncTransform __instance, Rigidbody ___m_body, ref bool ___m_isKinematicBody)
            {
                if (!Bodies.Remove(__instance))
                    return;
                if (___m_body)
                    ___m_body.isKinematic = false;
                ___m_isKinematicBody = false;
            }
        }

        [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")]
        private static class ClientSynchronization
        {
            private static bool Prefix(ZSyncTransform __instance, Rigidbody ___m_body, ZNetView ___m_nview,
                ref bool ___m_isKinematicBody, int ___m_lastUpdateFrame)
            {
                if (!Pause(__instance, ___m_body, ___m_nview, ref ___m_isKinematicBody, out var revision))
                    return true;
                if (___m_lastUpdateFrame == Time.frameCount)
                    return true;

                // Replay a ZDO only once: skip the step when the data revision is unchanged and the
                // body already sits at the synced position and rotation.
                var zdo = ___m_nview.GetZDO();
                if (revision == zdo.DataRevision &&
                    (!__instance.m_syncPosition || (___m_body.position - zdo.GetPosition()).sqrMagnitude < 0.0000001f) &&
                    (!__instance.m_syncRotation || Mathf.Abs(Quaternion.Dot(___m_body.rotation, zdo.GetRotation())) > 0.999999f))
                    return false;
                Bodies[__instance] = zdo.DataRevision;
                return true;
            }
        }

        [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
        private static class OwnerSynchronization
        {
            private static void Prefix(ZSyncTransform __instance, Rigidbody ___m_body, ZNetView ___m_nview,
                ref bool ___m_isKinematicBody) =>
                Pause(__instance, ___m_body, ___m_nview, ref ___m_isKinematicBody, out _);
        }
    }
}
