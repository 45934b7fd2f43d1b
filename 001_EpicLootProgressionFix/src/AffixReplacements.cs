/*
 * Limits which effects may be offered when one effect on a magic item is augmented or given a
 * rune, and checks effect requirements. A transpiler reroutes the single GetAvailableEffects call
 * in three EpicLoot methods to AugmentEffects or RuneEffects, and both of these end in
 * ReplacementEffects, which drops socket-conflicting candidates and a valueless selected effect.
 * Retained and PreservesRequirements check that a candidate's own requirements hold and that no
 * requirement that held before the replacement is broken. A second transpiler changes one constant
 * argument of a HasMagicEffect call in EpicLoot's requirement check.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class AffixReplacements
    {
        private static readonly MethodInfo Available = AccessTools.Method(typeof(EpicLoot.MagicItemEffectDefinitions), nameof(EpicLoot.MagicItemEffectDefinitions.GetAvailableEffects));

        /// <summary>
        /// Snapshot for requirement checks: Present holds mounted and socketed effect types, Before
        /// also holds the type being replaced, and Satisfied lists, in order, the mounted and
        /// Bloodletting-socketed effects whose requirements held against Before.
        /// </summary>
        internal sealed class Retained
        {
            internal readonly HashSet<string> Present;
            internal readonly HashSet<string> Before;

            internal readonly List<string> Satisfied = new List<string>();

            internal Retained(ItemDrop.ItemData item, EpicLoot.MagicItem magicItem, string replacedType)
            {
                List<string> mounted = magicItem.Effects.Select(effect => effect.EffectType).ToList();
                List<string> socketable = magicItem.GetSocketedEffects().Select(effect => effect.EffectType).ToList();
                Present = new HashSet<string>(mounted.Concat(socketable));
                Before = new HashSet<string>(Present);
                if (replacedType != null)
                    Before.Add(replacedType);
                // Distinct keeps the first occurrence, so an effect that is both mounted and
                // socketed is checked once.
                IEnumerable<string> ordered = mounted.Concat(magicItem.Sockets
                    .Where(socket => socket?.Effect != null && socket.ShardType == EpicLoot.ShardStones.ShardType.Bloodletting)
                    .Select(socket => socket.Effect.EffectType))
                    .Distinct();
                foreach (string effectType in ordered)
                    if (AffixReplacements.Satisfied(item, effectType, Before, null))
                        Satisfied.Add(effectType);
            }
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EpicLoot.Crafting.AugmentHelper), nameof(EpicLoot.Crafting.AugmentHelper.GetAvailableAugments));
            yield return AccessTools.Method(typeof(EpicLoot.LootRoller), nameof(EpicLoot.LootRoller.RollAugmentEffects));
            yield return AccessTools.Method(typeof(EpicLoot.CraftingV2.EnchantingUIController), "GetApplyableRunesforItem");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var list = instructions.ToList();
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].Calls(Available))
                    continue;
                bool augmentHelper = __originalMethod.DeclaringType == typeof(EpicLoot.Crafting.AugmentHelper);
                bool runeEtch = __originalMethod.Name == "GetApplyableRunesforItem";
                // The extra argument is pushed after the six original ones: the recipe's
                // EffectIndex for AugmentHelper, argument 2 for LootRoller, and argument 1, passed
                // as the selected effect type, for the rune method.
                var load = new CodeInstruction(augmentHelper ? OpCodes.Ldarg_0 : __originalMethod.DeclaringType == typeof(EpicLoot.LootRoller) ? OpCodes.Ldarg_2 : OpCodes.Ldarg_1);
                // Labels move from the call to the new first instruction, so any branch that
                // reached the call still pushes the extra argument.
                load.labels.AddRange(list[i].labels);
                list[i].labels.Clear();
                list.Insert(i, load);
                if (augmentHelper)
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(EpicLoot.Crafting.AugmentHelper.AugmentRecipe), nameof(EpicLoot.Crafting.AugmentHelper.AugmentRecipe.EffectIndex))));
                list[augmentHelper ? i + 2 : i + 1].operand = AccessTools.Method(typeof(AffixReplacements), runeEtch ? nameof(RuneEffects) : nameof(AugmentEffects));
                count++;
                // Steps past the inserted instructions; the redirected call no longer matches
                // Available, so it is not patched twice.
                i++;
            }
            // Patching stops with an exception unless exactly one call was redirected.
            if (count != 1) throw new InvalidOperationException("Expected one replacement effect check in " + __originalMethod.Name);
            return list;
        }

        internal static List<EpicLoot.MagicItemEffectDefinition> AugmentEffects(ItemDrop.ItemData item, EpicLoot.MagicItem magicItem, int ignoredIndex, bool lootRoll, bool augmentRoll, bool runeRoll, int selectedIndex)
        {
            // The item's stored magic item may be this object, another one, or null. Every
            // distinct object gets one shared empty socket list for the call, and finally restores
            // its own list even if the call throws. The incoming lootRoll, augmentRoll, runeRoll
            // and ignoredIndex are not used: the call always passes true, true, false and
            // selectedIndex.
            EpicLoot.MagicItem persisted = EpicLoot.ItemDataExtensions.GetMagicItem(item);
            var socketShared = magicItem.Sockets;
            var persistedSockets = persisted?.Sockets;
            var empty = new List<EpicLoot.SocketedEffect>();
            magicItem.Sockets = empty;
            if (persisted != null && persisted != magicItem)
                persisted.Sockets = empty;
            try { return ReplacementEffects(item, magicItem, selectedIndex, true, true, false, selectedIndex); }
            finally
            {
                magicItem.Sockets = socketShared;
                if (persisted != null && persisted != magicItem)
                    persisted.Sockets = persistedSockets;
            }
        }

        internal static List<EpicLoot.MagicItemEffectDefinition> ReplacementEffects(ItemDrop.ItemData item, EpicLoot.MagicItem magicItem, int ignoredIndex, bool lootRoll, bool augmentRoll, bool runeRoll, int selectedIndex)
        {
            // An out-of-range index, including -1 from RuneEffects, leaves selectedType null, so
            // no candidate is exempt from the conflict filter.
            var selectedType = selectedIndex >= 0 && selectedIndex < magicItem.Effects.Count ? magicItem.Effects[selectedIndex].EffectType : null;
            var effects = EpicLoot.MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem, selectedIndex, lootRoll, augmentRoll, runeRoll);
            // The selected effect's own type is kept even when ReplacementConflict reports a
            // conflict for it; for any other type, a non-null result removes it.
            effects.RemoveAll(definition => definition.Type != selectedType && SocketConflicts.ReplacementConflict(definition.Type, magicItem, selectedIndex) != null);
            // A valueless selected effect is never offered as its own replacement.
            if (selectedType != null && EpicLoot.MagicItemEffectDefinitions.IsValuelessEffect(selectedType))
                effects.RemoveAll(definition => definition.Type == selectedType);
            return effects;
        }

        private static List<EpicLoot.MagicItemEffectDefinition> RuneEffects(ItemDrop.ItemData item, EpicLoot.MagicItem magicItem, int ignoredIndex, bool lootRoll, bool augmentRoll, bool runeRoll, string selectedEffect)
        {
            // FindIndex gives -1 when no effect has the selected type.
            return ReplacementEffects(item, magicItem, ignoredIndex, lootRoll, augmentRoll, runeRoll, magicItem.Effects.FindIndex(effect => effect.EffectType == selectedEffect));
        }

        [HarmonyPatch(typeof(EpicLoot.MagicItemEffectRequirements), nameof(EpicLoot.MagicItemEffectRequirements.CheckItemTypeRequirements))]
        private static class SocketedBloodletting
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo hasEffect = AccessTools.Method(typeof(EpicLoot.ItemDataExtensions), nameof(EpicLoot.ItemDataExtensions.HasMagicEffect));
                List<CodeInstruction> list = instructions.ToList();
                int patched = 0;
                for (int i = 1; i < list.Count; i++)
                {
                    // Counts only a HasMagicEffect call whose last argument is pushed as the
                    // constant false right before it; that false becomes true.
                    if (!list[i].Calls(hasEffect) || list[i - 1].opcode != OpCodes.Ldc_I4_0)
                        continue;
                    list[i - 1].opcode = OpCodes.Ldc_I4_1;
                    patched++;
                }
                // Any number of such calls other than one stops patching with an exception.
                if (patched != 1)
                    throw new InvalidOperationException("Expected one rolled-only Bloodletting check in EpicLoot's item requirements.");
                return list;
            }
        }

        internal static bool PreservesRequirements(ItemDrop.ItemData item, Retained retained, EpicLoot.MagicItemEffectDefinition candidate)
        {
            // The candidate is checked first, with itself as the added type. Then every effect
            // whose requirements held before must still hold with the candidate added. An empty
            // Satisfied list leaves only the first check.
            if (!Satisfied(item, candidate.Type, retained.Present, candidate.Type))
                return false;
            return retained.Satisfied.All(effectType => Satisfied(item, effectType, retained.Present, candidate.Type));
        }

        private static bool Satisfied(ItemDrop.ItemData item, string effectType, HashSet<string> present, string added)
        {
            // An effect type with no definition counts as satisfied.
            if (!EpicLoot.MagicItemEffectDefinitions.TryGet(effectType, out EpicLoot.MagicItemEffectDefinition definition))
                return true;
            EpicLoot.MagicItemEffectRequirements requirements = definition.Requirements;
            Attack primary = item.m_shared.m_attack;
            Attack secondary = item.m_shared.m_secondaryAttack;
            // The item counts as costing health when either attack takes flat or percentage
            // health, or when Bloodlust is being added or is already present.
            bool healthCost = primary.m_attackHealth > 0 || secondary.m_attackHealth > 0 || primary.m_attackHealthPercentage > 0 || secondary.m_attackHealthPercentage > 0 || added == EpicLoot.MagicEffectType.Bloodlust || present.Contains(EpicLoot.MagicEffectType.Bloodlust);
            // A null ItemUsesHealthOnAttack sets no demand. Otherwise it must equal healthCost, so
            // true requires a health cost and false forbids one.
            if (requirements.ItemUsesHealthOnAttack != null && requirements.ItemUsesHealthOnAttack.Value != healthCost)
                return false;
            // Each required type must be the added one or already present, and spears also meet a
            // Throwable requirement. An empty list always passes.
            return requirements.MustHaveEffectTypes.All(required => required == added || present.Contains(required) ||
                required == EpicLoot.MagicEffectType.Throwable && item.m_shared.m_skillType == Skills.SkillType.Spears);
        }
    }
}
