/*
 * Makes the shield status absorb damage consistently by patching the game through Harmony. Around
 * SE_Shield.OnDamaged, a prefix sums the parts of a hit that the target is immune to or ignores,
 * and a postfix subtracts that sum from the shield's damage field and zeroes generic damage for
 * eligible hits. Smoke, poison and burning ticks go through ApplyTick, which records the hit in
 * the thread-static directTick so that the patched ApplyDamage hands it to the shield instead.
 * Reapplying the shield resets its damage, and hits from tamed-only weapons are marked in a weak
 * table that survives cloning and round-trips through serialization as a reserved cause value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class ProtectionBubble
    {
        /// <summary>
        /// Every shield patch compares against this hash, so other SE_Shield-based effects pass
        /// through untouched.
        /// </summary>
        private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();

        /// <summary>
        /// Compiled once into a delegate so that each hit can resolve the weak spot at index
        /// hit.m_weakSpot without a reflection call per hit.
        /// </summary>
        private static readonly Func<Character, short, WeakSpot> WeakSpotOf =
            AccessTools.MethodDelegate<Func<Character, short, WeakSpot>>(AccessTools.Method(
                typeof(Character), nameof(Character.GetWeakSpot)));

        /// <summary>
        /// Written as the damage cause for marked player hits, and turned back into PlayerHit plus
        /// a marker by DeserializeSource.
        /// </summary>
        private const byte ButcherCause = 254;

        /// <summary>
        /// The weak table attaches a marker to a HitData without keeping the hit alive; Butcher is
        /// only a shared non-null value to store.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, object> ButcherHits = new();
        private static readonly object Butcher = new();
        /// <summary>
        /// Holds the hit that is currently inside ApplyTick on this thread, and is otherwise null.
        /// It is compared by reference, so only that exact object counts as a direct tick.
        /// </summary>
        [ThreadStatic]
        private static HitData directTick;

        internal static void Initialize(IntegrationPatches patches)
        {
            // The marker is written in place of a real cause, so it must not equal any value the
            // game defines; refusing to patch keeps real hits from being read back as marked.
            if (Enum.IsDefined(typeof(HitData.HitType), ButcherCause))
            {
                throw new InvalidOperationException(
                    "The game's damage causes now use the butcher source identifier.");
            }

            var type = typeof(ProtectionBubble);
            patches.Patch(AccessTools.Method(typeof(SE_Shield), nameof(SE_Shield.OnDamaged)),
                prefix: new(type, nameof(MeasureHarmless)),
                postfix: new(type, nameof(AbsorbGeneric)));

            foreach (var effect in new[] { typeof(SE_Smoke), typeof(SE_Poison), typeof(SE_Burning) })
            {
                patches.Patch(AccessTools.Method(effect, nameof(StatusEffect.UpdateStatusEffect)),
                    transpiler: new(type, nameof(BridgeTick)));
            }

            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)),
                transpiler: new(type, nameof(AfterDamageGuards)));
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
                transpiler: new(type, nameof(RefreshApplication)));

            patches.Patch(AccessTools.Method(typeof(HitData), nameof(HitData.Serialize)),
                transpiler: new(type, nameof(SerializeSource)));
            patches.Patch(AccessTools.Method(typeof(HitData), nameof(HitData.Deserialize)),
                postfix: new(type, nameof(DeserializeSource)));
            patches.Patch(AccessTools.Method(typeof(HitData), nameof(HitData.Clone)),
                postfix: new(type, nameof(CopySource)));
        }

        /// <summary>
        /// Direct ticks always qualify. Other hits qualify by cause, including the raw value 22,
        /// unless they carry the butcher marker, so a marked player hit keeps its generic damage.
        /// </summary>
        private static bool Eligible(HitData hit)
        {
            if (ReferenceEquals(hit, directTick)) return true;

            var cause = hit.m_hitType;
            return (cause is HitData.HitType.EnemyHit or HitData.HitType.PlayerHit
                or HitData.HitType.Fall or HitData.HitType.Freezing
                or HitData.HitType.Turret or HitData.HitType.Catapult
                or HitData.HitType.AshlandsOcean || (int)cause == 22)
                && !ButcherHits.TryGetValue(hit, out _);
        }

        /// <summary>
        /// Runs before OnDamaged and hands its sum to AbsorbGeneric through __state. Example: 30
        /// blunt against Immune plus 10 fire against Normal gives 30. Direct ticks and other
        /// effects leave 0, so the postfix then subtracts nothing.
        /// </summary>
        private static void MeasureHarmless(SE_Shield __instance, HitData hit, out float __state)
        {
            static float Harmless(float amount, HitData.DamageModifier modifier) =>
                modifier is HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore ? amount : 0f;

            __state = 0f;
            var character = __instance.m_character;
            if (__instance.NameHash() != ShieldHash || !character || ReferenceEquals(hit, directTick)) return;

            var modifiers = character.GetDamageModifiers(WeakSpotOf(character, hit.m_weakSpot));
            var damage = hit.m_damage;
            __state = Harmless(damage.m_blunt, modifiers.m_blunt)
                + Harmless(damage.m_slash, modifiers.m_slash)
                + Harmless(damage.m_pierce, modifiers.m_pierce)
                + Harmless(damage.m_chop, modifiers.m_chop)
                + Harmless(damage.m_pickaxe, modifiers.m_pickaxe)
                + Harmless(damage.m_fire, modifiers.m_fire)
                + Harmless(damage.m_frost, modifiers.m_frost)
                + Harmless(damage.m_lightning, modifiers.m_lightning)
                + Harmless(damage.m_poison, modifiers.m_poison)
                + Harmless(damage.m_spirit, modifiers.m_spirit)
                + Harmless(damage.m_nonPlayer, modifiers.m_nonPlayer);
        }

        /// <summary>
        /// Lowers the shield's damage field by the measured sum after OnDamaged has run; for
        /// example, 50 with 30 measured becomes 20. Only the generic m_damage component is cleared,
        /// and only for eligible hits.
        /// </summary>
        private static void AbsorbGeneric(SE_Shield __instance, HitData hit, float __state)
        {
            if (__instance.NameHash() != ShieldHash) return;

            ref var shieldDamage = ref GameFields.ShieldDamage(__instance);
            shieldDamage -= __state;

            if (hit.m_damage.m_damage != 0f && Eligible(hit))
            {
                hit.m_damage.m_damage = 0f;
            }
        }

        private static IEnumerable<CodeInstruction> BridgeTick(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage))),
                AccessTools.Method(typeof(ProtectionBubble), nameof(ApplyTick)),
                occurrences: 1,
                fallback: "A protection-eligible status tick's direct damage call changed.");
        }

        /// <summary>
        /// Has the shape of ApplyDamage, with the instance first and then its arguments, so it can
        /// replace the call in place. The previous value is restored in finally, so nested calls
        /// and exceptions leave directTick as it was.
        /// </summary>
        private static void ApplyTick(Character target, HitData hit, bool showDamageText,
            bool triggerEffects, HitData.DamageModifier modifier)
        {
            var previous = directTick;
            directTick = hit;
            try
            {
                target.ApplyDamage(hit, showDamageText, triggerEffects, modifier);
            }
            finally
            {
                directTick = previous;
            }
        }

        /// <summary>
        /// Requires exactly one ldarg.2, the showDamageText argument, placed directly after a ret
        /// so that the tail is entered only by jumps. Anything else throws when the patch is
        /// applied.
        /// </summary>
        private static IEnumerable<CodeInstruction> AfterDamageGuards(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();
            var branches = code.Select((instruction, index) => (instruction, index))
                .Where(entry => entry.Item1.IsLdarg(2))
                .ToArray();
            if (branches.Length != 1 || branches[0].index == 0
                || code[branches[0].index - 1].opcode != OpCodes.Ret)
            {
                throw new InvalidOperationException("Character's guarded damage-text branch changed.");
            }

            // The return that ends only shield absorption must not consume the
            // original guarded flag/text tail.
            var tail = branches[0].index;
            // The tail's labels move to the inserted ldarg.0, so every jump into the tail first
            // asks AbsorbTick. False branches to the untouched tail through afterTail, and true
            // returns.
            var afterTail = generator.DefineLabel();
            var entry = new CodeInstruction(OpCodes.Ldarg_0);
            entry.labels.AddRange(code[tail].labels);
            code[tail].labels.Clear();
            code[tail].labels.Add(afterTail);
            code.InsertRange(tail,
            [
                entry,
                new(OpCodes.Ldarg_1),
                new(OpCodes.Call, AccessTools.Method(typeof(ProtectionBubble), nameof(AbsorbTick))),
                new(OpCodes.Brfalse, afterTail),
                new(OpCodes.Ret)
            ]);

            return code;
        }

        /// <summary>
        /// Returns true only when the hit is the current direct tick and the target has the shield,
        /// after passing the hit to the shield's OnDamaged; the caller then returns before the tail
        /// runs.
        /// </summary>
        private static bool AbsorbTick(Character target, HitData hit)
        {
            if (!ReferenceEquals(hit, directTick)) return false;

            var shield = target.GetSEMan().GetStatusEffect(ShieldHash) as SE_Shield;
            if (!shield) return false;

            var originalDirection = hit.m_dir;
            // A zero direction is replaced with Vector3.down only while OnDamaged runs, and the
            // original is restored in finally even if OnDamaged throws.
            if (originalDirection.sqrMagnitude == 0f) hit.m_dir = Vector3.down;
            try
            {
                shield.OnDamaged(hit, hit.GetAttacker());
            }
            finally
            {
                hit.m_dir = originalDirection;
            }
            return true;
        }

        private static IEnumerable<CodeInstruction> RefreshApplication(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(StatusEffect), nameof(StatusEffect.SetLevel))),
                AccessTools.Method(typeof(ProtectionBubble), nameof(ApplyLevel)),
                occurrences: 1,
                fallback: "The actual status-effect reapplication path changed.");
        }

        /// <summary>
        /// Stands in for the SetLevel call in RPC_Damage. Reapplying is called before SetLevel and
        /// before the reset, so it still sees the accumulated damage; the damage field is zeroed
        /// only after SetLevel has run.
        /// </summary>
        private static void ApplyLevel(StatusEffect effect, int itemLevel, float skillLevel)
        {
            var shield = effect as SE_Shield;
            var protected_ = shield && shield.NameHash() == ShieldHash;
            if (protected_) ProtectionCasterExperience.Reapplying(shield);
            effect.SetLevel(itemLevel, skillLevel);
            if (protected_) GameFields.ShieldDamage(shield) = 0f;
        }

        /// <summary>
        /// Only player hits from tamed-only weapons are marked. GetValue adds the entry once, so
        /// marking twice is harmless, and a null weapon marks nothing.
        /// </summary>
        internal static void MarkWeaponSource(HitData hit, ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared.m_tamedOnly == true && hit.m_hitType == HitData.HitType.PlayerHit)
            {
                ButcherHits.GetValue(hit, _ => Butcher);
            }
        }

        /// <summary>
        /// Replaces the single load of m_hitType with a call that takes the same HitData and
        /// returns a HitType, so the evaluation stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> SerializeSource(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions,
                instruction => instruction.LoadsField(AccessTools.Field(typeof(HitData), nameof(HitData.m_hitType))),
                AccessTools.Method(typeof(ProtectionBubble), nameof(SerializedCause)),
                occurrences: 1,
                fallback: "HitData's serialized damage cause changed.");
        }

        /// <summary>
        /// Marked player hits are written as ButcherCause; every other hit keeps its real cause.
        /// </summary>
        private static HitData.HitType SerializedCause(HitData hit)
        {
            return hit.m_hitType == HitData.HitType.PlayerHit && ButcherHits.TryGetValue(hit, out _)
                ? (HitData.HitType)ButcherCause : hit.m_hitType;
        }

        /// <summary>
        /// A hit being deserialized may already have an entry, so the entry is removed first; this
        /// also lets Add run without a duplicate-key error.
        /// </summary>
        private static void DeserializeSource(HitData __instance)
        {
            ButcherHits.Remove(__instance);
            if ((int)__instance.m_hitType != ButcherCause) return;

            __instance.m_hitType = HitData.HitType.PlayerHit;
            ButcherHits.Add(__instance, Butcher);
        }

        /// <summary>
        /// Clone returns a new object, so without this step the clone would lose the marker and
        /// become eligible again.
        /// </summary>
        private static void CopySource(HitData __instance, HitData __result)
        {
            if (ButcherHits.TryGetValue(__instance, out _)) ButcherHits.GetValue(__result, _ => Butcher);
        }
    }
}
