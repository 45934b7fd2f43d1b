/*
 * Replaces how QuickCart's key chooses a cart and removes its build-tool block. A prefix on
 * TryGetClosestVagon skips the original search. It picks the cart the local player is attached to,
 * otherwise the nearest reticle hit if that hit is a free cart that can attach. A transpiler on
 * PlayerCanAttach swaps its InPlaceMode call for one that always answers false.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // QuickCart's key picks the cart the player is attached to first, otherwise the first cart under
    // the reticle, and also works while a build tool is held.
    internal static class QuickCartKey
    {
        internal static void Initialize(IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
        {
            // Nothing is patched when QuickCart is not found; when it is found but either method
            // is gone, Initialize throws before patching anything.
            if (!PluginIds.TryGet("Searica.Valheim.QuickCart", out var quickCart))
            {
                return;
            }

            var plugin = quickCart.Instance.GetType();
            var canUse = AccessTools.Method(plugin, "PlayerCanAttach", Type.EmptyTypes);
            var eligibility = AccessTools.Method(plugin, "TryGetClosestVagon");
            if (canUse == null || eligibility == null)
            {
                throw new InvalidOperationException("QuickCart's checks moved.");
            }

            harmony.Patch(canUse, transpiler: new HarmonyMethod(typeof(QuickCartKey), nameof(IgnorePlaceMode)));
            harmony.Patch(eligibility,
                prefix: new HarmonyMethod(typeof(QuickCartKey), nameof(SelectCart)));
            log.LogInfo("QuickCart's key detaches the current cart first and attaches by reticle, including with build tools.");
        }

        private static readonly AccessTools.FieldRef<List<Vagon>> Carts = AccessTools.StaticFieldRefAccess<List<Vagon>>(
            AccessTools.Field(typeof(Vagon), "m_instances"));

        private static readonly Func<Vagon, GameObject, bool> CanAttach = AccessTools.MethodDelegate<Func<Vagon, GameObject, bool>>(
            AccessTools.Method(typeof(Vagon), "CanAttach"));

        private static bool SelectCart(ref Vagon __0, ref bool __result)
        {
            var player = Player.m_localPlayer;
            foreach (var cart in Carts())
            {
                // The Unity boolean test skips carts that are still listed but already destroyed.
                if (cart && cart.IsAttached(player))
                {
                    __0 = cart;
                    __result = true;
                    // Returning false skips QuickCart's own search, here and on every path below.
                    return false;
                }
            }

            __0 = null;
            __result = false;
            if (!GameCamera.instance)
            {
                return false;
            }

            var camera = GameCamera.instance.transform;
            var hits = Physics.RaycastAll(camera.position, camera.forward, 50f, GameFields.InteractMask(player));
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (var hit in hits)
            {
                if (hit.collider.attachedRigidbody
                    && hit.collider.attachedRigidbody.gameObject == player.gameObject)
                {
                    // Hits on the player's own body are passed over so the ray can reach what is
                    // in front of it.
                    continue;
                }

                var cart = hit.collider.GetComponentInParent<Vagon>();
                if (!cart || cart.InUse() || !CanAttach(cart, player.gameObject))
                {
                    // The first other hit decides the result. A wall or a busy cart ends the
                    // search, so a free cart behind a wall 3 m away is never chosen.
                    break;
                }

                __0 = cart;
                __result = true;
                break;
            }

            return false;
        }

        private static IEnumerable<CodeInstruction> IgnorePlaceMode(IEnumerable<CodeInstruction> instructions)
        {
            return instructions.CallInstead(
                x => x.Calls(AccessTools.Method(typeof(Character), "InPlaceMode")),
                AccessTools.Method(typeof(QuickCartKey), nameof(NeverInPlaceMode)),
                1, "QuickCart's check changed.");
        }

        /// <summary>
        /// Always false, so holding a build tool no longer stops QuickCart's attach check.
        /// </summary>
        private static bool NeverInPlaceMode(Character character)
        {
            return false;
        }
    }
}
