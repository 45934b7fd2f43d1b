/*
 * For players, turns each status effect's regeneration multiplier into an additive bonus, then
 * applies fixed penalties once the total is summed. A transpiler reroutes the per-effect call
 * inside SEMan's three regeneration methods to local helpers. Postfixes that run after Epic Loot's
 * then add equipment eitr, subtract the Deep Well and blocking penalties, and clamp at zero.
 * UpdateStats is patched so it no longer applies the equipment and blocking terms itself, and Epic
 * Loot's own Deep Well postfix is skipped, so nothing counts twice. The blockReward flag lets
 * callers read stamina or eitr recovery without the blocking penalty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class PlayerRegeneration
    {
        /// <summary>
        /// Set only while BlockStamina or BlockEitr runs; while it is true, Adjust leaves out the
        /// blocking penalty.
        /// </summary>
        private static bool blockReward;
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyHealthRegen));
            yield return AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen));
            yield return AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyEitrRegen));
        }

        /// <summary>
        /// Replaces the single call to StatusEffect's method of the same name with the local helper
        /// of that name, which takes the SEMan as an extra last argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo original = AccessTools.Method(typeof(StatusEffect), __originalMethod.Name);
            MethodInfo replacement = AccessTools.Method(typeof(PlayerRegeneration), __originalMethod.Name);
            int changes = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    // Loading this (the SEMan) after the effect and the ref total matches the
                    // helper's signature. The labels move to the new first instruction so that
                    // branches into the loop still reach it.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    ++changes;
                }
                yield return instruction;
            }
            // This runs only after every instruction has been yielded, so a loop with no matching
            // call, or several, makes the patch fail instead of applying partly.
            if (changes != 1) throw new InvalidOperationException("Valheim's status regeneration loop changed: " + __originalMethod.Name);
        }

        /// <summary>
        /// For players, each effect's factor counts as a bonus over 1 that is added to the running
        /// total, so two effects of 1.5 give 1 + 0.5 + 0.5 = 2 instead of 2.25. Other characters
        /// keep the vanilla multiplication.
        /// </summary>
        private static void ModifyHealthRegen(StatusEffect effect, ref float total, SEMan manager)
        {
            if (!(GameFields.StatusCharacter.Invoke(manager) is Player)) { effect.ModifyHealthRegen(ref total); return; }
            float value = 1f; effect.ModifyHealthRegen(ref value); total += value - 1f;
        }

        private static void ModifyStaminaRegen(StatusEffect effect, ref float total, SEMan manager)
        {
            if (!(GameFields.StatusCharacter.Invoke(manager) is Player)) { effect.ModifyStaminaRegen(ref total); return; }
            float value = 1f; effect.ModifyStaminaRegen(ref value); total += value - 1f;
        }

        private static void ModifyEitrRegen(StatusEffect effect, ref float total, SEMan manager)
        {
            if (!(GameFields.StatusCharacter.Invoke(manager) is Player)) { effect.ModifyEitrRegen(ref total); return; }
            float value = 1f; effect.ModifyEitrRegen(ref value); total += value - 1f;
        }

        /// <summary>
        /// Works on the finished total, after Epic Loot's postfixes have run.
        /// </summary>
        private static void Adjust(SEMan manager, ref float total, bool blocking, bool eitr)
        {
            if (!(GameFields.StatusCharacter.Invoke(manager) is Player player)) return;
            if (eitr)
            {
                total += player.GetEquipmentEitrRegenModifier();
                if (player.HasActiveMagicEffect(MagicEffectType.DeepWell))
                {
                    Dictionary<string, float> config = MagicItemEffectDefinitions.GetEffectConfig(MagicEffectType.DeepWell);
                    // A missing config or key falls back to 30. The value is clamped to 0..100 and
                    // read as a percentage, so 30 subtracts 0.3.
                    float reduction = config != null && config.TryGetValue("EitrRegenReduction", out float value) ? value : 30f;
                    total -= Mathf.Clamp(reduction, 0f, 100f) * 0.01f;
                }
            }
            // A flat 0.2 subtraction replaces the 0.8 multiplier that NativeRecovery removes, so a
            // total of 1.5 becomes 1.3 rather than 1.2.
            if (blocking && player.IsBlocking() && !blockReward) total -= 0.2f;
            // The penalties can push the sum below zero, and this clamp keeps recovery from
            // turning into a drain.
            total = Mathf.Max(0f, total);
        }

        /// <summary>
        /// Starting from 1 makes the result the player's whole multiplier, including the rerouted
        /// loop and Adjust.
        /// </summary>
        internal static float Health(Player player)
        {
            float value = 1f; player.GetSEMan().ModifyHealthRegen(ref value); return value;
        }

        internal static float Stamina(Player player)
        {
            float value = 1f; player.GetSEMan().ModifyStaminaRegen(ref value); return value;
        }

        internal static float Eitr(Player player)
        {
            float value = 1f; player.GetSEMan().ModifyEitrRegen(ref value); return value;
        }

        internal static float BlockStamina(Player player)
        {
            blockReward = true;
            // The finally block resets the flag even if the calculation throws, so later calls get
            // the penalty again.
            try { return Stamina(player); }
            finally { blockReward = false; }
        }

        internal static float BlockEitr(Player player)
        {
            blockReward = true;
            try { return Eitr(player); }
            finally { blockReward = false; }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static class HealthTotal
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot")]
            private static void Postfix(SEMan __instance, ref float __0)
            {
                // Health has no blocking or eitr terms, so only the zero clamp applies.
                Adjust(__instance, ref __0, false, false);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static class StaminaTotal
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot")]
            private static void Postfix(SEMan __instance, ref float __0)
            {
                Adjust(__instance, ref __0, true, false);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        private static class EitrTotal
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot")]
            private static void Postfix(SEMan __instance, ref float __0)
            {
                Adjust(__instance, ref __0, true, true);
            }
        }

        [HarmonyPatch]
        private static class DeepWellPenalty
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.Inner(typeof(EpicLoot.MagicItemEffects.DeepWell), "SEMan_ModifyEitrRegen_Patch"), "Postfix");
            }

            /// <summary>
            /// Skips Epic Loot's own Deep Well postfix so that the penalty is applied only once, in
            /// Adjust.
            /// </summary>
            private static bool Prefix()
            {
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
        private static class NativeRecovery
        {
            // Takes the place of GetEquipmentEitrRegenModifier in UpdateStats. Returning 0 drops
            // the native equipment term, because Adjust adds it instead.
            private static float IncludedEquipment(Player player) { return 0f; }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int constants = 0;
                List<CodeInstruction> adjusted = Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(AccessTools.Method(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))),
                    AccessTools.Method(typeof(NativeRecovery), nameof(IncludedEquipment)), 1, "Valheim's equipment eitr regeneration changed.");
                foreach (CodeInstruction instruction in adjusted)
                {
                    // Each 0.8 blocking multiplier becomes 1, since Adjust subtracts 0.2 instead.
                    // Exactly two are expected, one for stamina and one for eitr.
                    if (instruction.LoadsConstant(0.8f)) { instruction.operand = 1f; ++constants; }
                }
                if (constants != 2) throw new InvalidOperationException("Valheim's stamina/eitr blocking penalties changed.");
                return adjusted;
            }
        }
    }
}
