/*
 * Carries the Quarry Mark value that a local player's drawn-bow shot had at launch through to the
 * moment that projectile lands. A postfix on Projectile.Setup records the value for each
 * projectile. A prefix and finalizer around DoAOE and OnHit place that projectile's value in the
 * shared landing field for the length of the call. A transpiler makes QuarryMark.OnDamageDealt
 * read its effect through MarkValue, which returns the landing value when one is set and
 * EpicLoot's live value otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // Quarry Mark's bonus is read from the player's active effect when a shot lands. Remember the mark
    // each of the local player's drawn-bow shots had at launch, and supply that value to Quarry Mark's
    // single read while that projectile's landing runs.
    internal static class QuarryMarkInFlight
    {
        // Entries go away together with their projectile.
        private static readonly ConditionalWeakTable<Projectile, object> Shots = new ConditionalWeakTable<Projectile, object>();

        /// <summary>
        /// One slot is shared by every landing; nested landings are kept apart by the __state saved
        /// in BeginLanding, not by this field.
        /// </summary>
        private static object landing;

        // The remembered mark of the projectile whose landing is running, or null.
        internal static object Landing
        {
            get { return landing; }
            set { landing = value; }
        }

        internal static void Initialize(IntegrationPatches harmony)
        {
            var type = typeof(QuarryMarkInFlight);
            const string landingMethod = "BeginLanding";
            const string finishingMethod = "EndLanding";
            var prefix = new HarmonyMethod(type, landingMethod);
            var finalizer = new HarmonyMethod(type, finishingMethod);

            harmony.Patch(
                AccessTools.Method(typeof(Projectile), "Setup"),
                postfix: new HarmonyMethod(type, "RememberMark"));

            // A shot lands through either of these members.
            foreach (var landingMember in new[]
            {
                AccessTools.Method(typeof(Projectile), "DoAOE"),
                AccessTools.Method(typeof(Projectile), "OnHit"),
            })
            {
                // If one landing member runs inside another, the inner prefix saves the outer
                // value and the inner finalizer puts it back. For example, with an outer mark of
                // 0.3 and an unmarked inner projectile, the value is null during the inner call
                // and 0.3 again after it.
                harmony.Patch(landingMember, prefix: prefix, finalizer: finalizer);
            }

            harmony.Patch(AccessTools.Method(typeof(QuarryMark), "OnDamageDealt"),
                transpiler: new HarmonyMethod(type, "ReadMarkFromShot"));
        }

        private static void RememberMark(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            var player = owner as Player;
            if (player != null && player == Player.m_localPlayer && ElementalArchery.IsDrawnBow(item)
                && player.HasActiveMagicEffect(MagicEffectType.QuarryMark, out var value, 1f, null))
            {
                // Shots that are not the local player's, not from a drawn bow or fired without an
                // active mark get no entry, so their landing falls back to the live read.
                Shots.Add(__instance, value);
            }
        }

        // __state keeps an enclosing landing's mark; the finalizer restores it whether or not the
        // landing throws.
        private static void BeginLanding(Projectile __instance, out object __state)
        {
            __state = landing;
            landing = Shots.TryGetValue(__instance, out var mark) ? mark : null;
        }

        private static Exception EndLanding(Exception __exception, object __state)
        {
            landing = __state;
            return __exception;
        }

        private static IEnumerable<CodeInstruction> ReadMarkFromShot(IEnumerable<CodeInstruction> instructions)
        {
            var method = AccessTools.Method(typeof(PlayerExtensions), nameof(PlayerExtensions.HasActiveMagicEffect),
                new[] { typeof(Player), typeof(string), typeof(float).MakeByRefType(), typeof(float), typeof(ItemDrop.ItemData) });
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(method))
                {
                    // MarkValue takes the same arguments in the same order as the extension
                    // method, so swapping only the operand leaves the evaluation stack as it was.
                    instruction.operand = AccessTools.Method(typeof(QuarryMarkInFlight), "MarkValue");
                    replaced++;
                }
                yield return instruction;
            }

            // This check runs only after Harmony has enumerated every instruction, so the patch
            // fails as a whole when zero or several calls matched, rather than leaving a partly
            // redirected method.
            if (replaced != 1)
            {
                throw new InvalidOperationException("EpicLoot's Quarry Mark no longer reads its effect once.");
            }
        }

        // Outside a remembered landing, EpicLoot's live value is read.
        private static bool MarkValue(Player player, string effect, out float value, float scale, ItemDrop.ItemData ignored)
        {
            if (landing == null)
            {
                return player.HasActiveMagicEffect(effect, out value, scale, ignored);
            }

            // The boxed float recorded at launch, read there with scale 1f, is returned as it is,
            // and the effect is reported as active.
            value = (float)landing;
            return true;
        }

    }
}
