/*
 * Drives Pickable's private UpdateRespawn at moments when a harvested pickable would otherwise
 * stay picked. A loading pickable registers an RPC and checks at once. ZDOs this client is about
 * to own are collected in Acquired and checked after ZDOMan.RPC_ZDOData or the next ZDOMan.Update
 * has applied their data. Hovering and interacting run a check throttled per pickable, done by the
 * owner and reached by RPC from other clients. KeepHarvestTime fills the cached picked time from
 * the ZDO before UpdateRespawn uses it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Lets a harvested pickable regrow once its respawn time has passed. The
    /// respawn is checked when the pickable loads, when this client takes over
    /// its ownership, and when a player hovers over or picks it; a client that
    /// does not own it asks the owner by RPC.
    /// </summary>
    [HarmonyPatch]
    internal static class PickableRegrowth
    {
        private const string CheckRpc = "ProgressionFixCheckRegrowth";
        /// <summary>
        /// Open delegate to the private method, so one bound value serves every pickable.
        /// </summary>
        private static readonly System.Action<Pickable> UpdateRespawn =
            AccessTools.MethodDelegate<System.Action<Pickable>>(
                AccessTools.Method(typeof(Pickable), "UpdateRespawn"));
        /// <summary>
        /// Emptied after each check pass and on shutdown, so ZDOs from one session never reach the
        /// next.
        /// </summary>
        private static readonly List<ZDO> Acquired = new List<ZDO>();
        /// <summary>
        /// Weak keys let a destroyed pickable be collected together with its throttle entry.
        /// </summary>
        private static readonly ConditionalWeakTable<Pickable, RegrowthRequest> Requests =
            new ConditionalWeakTable<Pickable, RegrowthRequest>();

        private sealed class RegrowthRequest
        {
            internal float NextRequest;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
        private static void OnLoad(Pickable __instance, ZNetView ___m_nview)
        {
            // Pickables without a respawn time never regrow.
            if (__instance.m_respawnTimeMinutes <= 0f || !___m_nview.IsValid())
                return;
            // Every instance registers the RPC, so whichever client owns the pickable can answer a
            // request by running the check itself.
            ___m_nview.Register(CheckRpc, (long sender) => UpdateRespawn(__instance));
            UpdateRespawn(__instance);
        }

        /// <summary>
        /// Collects the ZDOs this client is about to take ownership of.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal))]
        private static void OnOwnerChange(ZDO __instance, long uid)
        {
            // uid 0 is ignored, and ZDOs this client already owns are skipped, so only real
            // takeovers by this session are collected. This runs before the owner changes, so the
            // check waits for the next pass.
            if (uid != 0 && uid == ZDOMan.GetSessionID() && !__instance.IsOwner())
                Acquired.Add(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        private static void OnUpdate() => OnDataApplied();

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void EndSession() => Acquired.Clear();

        /// <summary>
        /// Updates the respawn of each collected pickable that this client now
        /// owns and that has been picked, then forgets the collected ZDOs.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
        private static void OnDataApplied()
        {
            if (Acquired.Count == 0) return;
            foreach (ZDO zdo in Acquired)
            {
                if (!zdo.IsOwner()) continue;
                ZNetView view = ZNetScene.instance?.FindInstance(zdo);
                // The object cast catches a real null; the second test catches a Unity object that
                // has been destroyed.
                if ((object)view == null || view == null) continue;
                Pickable pickable = view.GetComponent<Pickable>();
                if (pickable != null &&
                    pickable.m_respawnTimeMinutes > 0f && pickable.GetPicked())
                    UpdateRespawn(pickable);
            }
            // Cleared even for entries not yet owned or loaded, so each takeover gets one check
            // pass only.
            Acquired.Clear();
        }

        /// <summary>
        /// Reads the picked time from the ZDO while the cached field is still 0.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.UpdateRespawn))]
        private static void KeepHarvestTime(ZNetView ___m_nview, ref long ___m_pickedTime)
        {
            // Only the owner fills the field, and only while it is 0, so a time already cached is
            // never overwritten.
            if (___m_pickedTime == 0 && ___m_nview.IsValid() && ___m_nview.IsOwner())
                ___m_pickedTime = ___m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        private static void OnHover(Pickable __instance, ZNetView ___m_nview, bool ___m_picked)
        {
            CheckOnUse(__instance, ___m_nview, ___m_picked);
        }

        /// <summary>
        /// On a Vine the check runs only when the player is aiming at this pickable.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void OnInteract(Pickable __instance, ZNetView ___m_nview, bool ___m_picked,
            Humanoid character)
        {
            if (!__instance.TryGetComponent(out Vine _) || AimedAt(__instance, character))
                CheckOnUse(__instance, ___m_nview, ___m_picked);
        }

        private static bool AimedAt(Pickable pickable, Humanoid character)
        {
            GameObject hover = (character as Player)?.GetHoverObject();
            // GetComponentInParent lets a hover on a child collider still count as this pickable;
            // a non-player character never counts.
            return hover != null && hover.GetComponentInParent<Pickable>() == pickable;
        }

        /// <summary>
        /// At most once a second per pickable, updates an overdue respawn
        /// locally when owned, otherwise by RPC to the owner.
        /// </summary>
        private static void CheckOnUse(Pickable __instance, ZNetView ___m_nview, bool ___m_picked)
        {
            // Every condition must hold before a throttle entry is created, so pickables that are
            // not due never get one.
            if (!___m_picked || __instance.m_respawnTimeMinutes <= 0f ||
                __instance.GetEnabled == 0 || !___m_nview.IsValid() || !Overdue(__instance, ___m_nview))
                return;

            RegrowthRequest request = Requests.GetValue(__instance, _ => new RegrowthRequest());
            if (Time.time < request.NextRequest) return;
            // Example: hovering every frame at 60 frames per second still gives one update or RPC
            // a second, not sixty.
            request.NextRequest = Time.time + 1f;
            if (___m_nview.IsOwner()) UpdateRespawn(__instance);
            else ___m_nview.InvokeRPC(CheckRpc);
        }

        internal static bool Overdue(Pickable pickable, ZNetView view)
        {
            // The picked time is in DateTime ticks, compared with the network time. Example: a
            // respawn of 300 minutes picked 301 minutes ago is overdue, 299 minutes ago it is not.
            long picked = view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
            // A picked time of 1 or less counts as overdue.
            return picked <= 1 || (ZNet.instance.GetTime() -
                new DateTime(picked)).TotalMinutes > pickable.m_respawnTimeMinutes;
        }
    }
}
