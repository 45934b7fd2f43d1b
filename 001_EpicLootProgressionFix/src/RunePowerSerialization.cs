/*
 * Harmony patches tie the power record to the game's code. RunePowerSerialization redirects
 * JsonConvert calls to RuneExtractionPower.Serialize and Deserialize. RunePowerCopies replaces
 * each effect copy with CopyEffect so the record and extras follow. Prefixes and postfixes mark
 * legacy runes and sockets before use and copy records onto the tempering working item; the rest
 * scale tempering ranges by the stored power and show it in tooltips. Each transpiler counts its
 * rewrites and throws on a different count, so a changed game method fails at patch time instead
 * of losing data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLootProgressionFix {
    // Keep each redundant storage boundary on the same HighestRuneExtractionPower.
    [HarmonyPatch]
    static class RunePowerSerialization {
        /// <summary>
        /// One transpiler serves all four methods; the expected rewrite count depends on the
        /// declaring type.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(MagicItemComponent), nameof(MagicItemComponent.Serialize));
            yield return AccessTools.Method(typeof(MagicItemComponent), nameof(MagicItemComponent.Parse));
            yield return AccessTools.Method(typeof(EnchantingUIController), "BuildRuneEtchResult");
            yield return AccessTools.Method(typeof(EnchantingUIController), "BuildSetEtchResult");
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            var code = instructions.ToList();
            static MethodInfo Method(string name, Type[]? parameters = null) => AccessTools.Method(typeof(RuneExtractionPower), name, parameters)!;
            int patched = 0;
            foreach (var instruction in code) {
                // Only calls into JsonConvert are considered; the opcode is later set to call
                // because the replacements are static.
                if (instruction.operand is not MethodInfo method || method.DeclaringType != typeof(JsonConvert)) continue;
                if (method.Name == nameof(JsonConvert.SerializeObject)) {
                    // The original overload's parameter types choose the matching Serialize
                    // overload.
                    instruction.operand = Method(nameof(RuneExtractionPower.Serialize), method.GetParameters().Select(parameter => parameter.ParameterType).ToArray());
                } else if (method.Name == nameof(JsonConvert.DeserializeObject) && method.IsGenericMethod &&
                           method.GetGenericArguments()[0] == typeof(MagicItem)) {
                    // Only generic DeserializeObject<MagicItem> is redirected; the replacement
                    // takes just the string argument.
                    instruction.operand = Method(nameof(RuneExtractionPower.Deserialize));
                } else continue;
                instruction.opcode = OpCodes.Call;
                patched++;
            }
            // Expects two rewrites in each EnchantingUIController method and one in each
            // MagicItemComponent method.
            if (patched != (__originalMethod.DeclaringType == typeof(EnchantingUIController) ? 2 : 1))
                throw new InvalidOperationException("EpicLoot's magic-item serialization changed: " + __originalMethod.Name);
            return code;
        }
    }

    // Preserve the history through copies before extraction-time effect changes.
    [HarmonyPatch]
    static class RunePowerCopies {
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(EnchantingUIController), "BuildRuneEtchResult");
            yield return AccessTools.Method(typeof(TemperData), nameof(TemperData.OnFail));
            yield return AccessTools.Method(typeof(ShardSocketManager), nameof(ShardSocketManager.ResolveSocketedEffect));
            yield return AccessTools.Method(typeof(ShardSocketManager), nameof(ShardSocketManager.ReconstructShardItem));
            yield return AccessTools.Method(typeof(Crafting.TransferMagicalEffects), nameof(Crafting.TransferMagicalEffects.TransferMagicToCraftedItem));
        }

        /// <summary>
        /// Looks for a newobj MagicItemEffect(string, float) whose value comes from ldfld
        /// EffectValue. The instructions between the nearest earlier EffectType getter call and
        /// that ldfld load the source effect; a copy of them goes before the constructor, which
        /// becomes a call to CopyEffect(type, value, source). Example: ldloc.1; callvirt
        /// get_EffectType; ldloc.1; ldfld EffectValue; newobj becomes ldloc.1; callvirt
        /// get_EffectType; ldloc.1; ldfld EffectValue; ldloc.1; call CopyEffect.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            var code = instructions.ToList();
            var effectConstructor = AccessTools.Constructor(typeof(MagicItemEffect), new[] { typeof(string), typeof(float) });
            var effectType = AccessTools.PropertyGetter(typeof(MagicItemEffect), nameof(MagicItemEffect.EffectType));
            var effectValue = AccessTools.Field(typeof(MagicItemEffect), nameof(MagicItemEffect.EffectValue));
            int patched = 0;
            for (int i = 1; i < code.Count; i++) {
                if (code[i].opcode != OpCodes.Newobj || !Equals(code[i].operand, effectConstructor) || !code[i - 1].LoadsField(effectValue)) continue;
                // Searches backward from the instruction just before the ldfld.
                int source = code.FindLastIndex(i - 2, instruction => instruction.Calls(effectType));
                if (source < 0) throw new InvalidOperationException("EpicLoot's affix copy changed: " + __originalMethod.Name);
                // Cloned without labels or blocks, so no jump target or exception block is
                // duplicated.
                var sourceCode = code.GetRange(source + 1, i - source - 2).Select(instruction => new CodeInstruction(instruction.opcode, instruction.operand)).ToList();
                // Branches that targeted the constructor must now land on the inserted load,
                // otherwise CopyEffect would miss its third argument.
                sourceCode[0].labels.AddRange(code[i].labels);
                code[i].labels.Clear();
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(RuneExtractionPower), nameof(RuneExtractionPower.CopyEffect));
                code.InsertRange(i, sourceCode);
                // Skips past the inserted instructions so they aren't scanned again.
                i += sourceCode.Count;
                patched++;
            }
            // TransferMagicToCraftedItem has two effect copies, every other target one.
            if (patched != (__originalMethod.Name == nameof(Crafting.TransferMagicalEffects.TransferMagicToCraftedItem) ? 2 : 1))
                throw new InvalidOperationException("EpicLoot's affix copy count changed: " + __originalMethod.Name);
            return code;
        }
    }

    // Mark legacy runes before they are used.
    [HarmonyPatch(typeof(EnchantingUIController), "BuildRuneEtchResult")]
    static class LegacyRuneEtching {
        /// <summary>
        /// Runs before the etch result is built, so the rune's effect has its 110% record before it
        /// is read and copied.
        /// </summary>
        static void Prefix(ItemDrop.ItemData rune) => RuneExtractionPower.LegacyRune(rune);
    }
    [HarmonyPatch(typeof(ShardSocketManager), nameof(ShardSocketManager.ResolveSocketedEffect))]
    static class LegacyRuneSocketing {
        static void Prefix(ItemDrop.ItemData input) => RuneExtractionPower.LegacyRune(input);
    }
    [HarmonyPatch(typeof(ShardSocketManager), nameof(ShardSocketManager.ReconstructShardItem))]
    static class LegacySocketPower {
        static void Prefix(SocketedEffect socketed) => RuneExtractionPower.LegacySocket(socketed);
    }
    [HarmonyPatch(typeof(MagicItemComponent), nameof(MagicItemComponent.Parse))]
    static class LoadedSocketPower {
        /// <summary>
        /// Socketed rune effects, and all effects when the item is a rune, get the legacy default
        /// right after loading; LegacySockets handles a null result itself.
        /// </summary>
        static void Postfix(MagicItemComponent __instance, MagicItem __result) {
            RuneExtractionPower.LegacySockets(__result);
            if (RuneStacks.IsRune(__instance.Item) && __result != null) foreach (var effect in __result.Effects) RuneExtractionPower.EnsureRuneHistory(effect);
        }
    }

    [HarmonyPatch(typeof(TemperData), MethodType.Constructor, new Type[] { typeof(ItemDrop.ItemData), typeof(string) })]
    static class TemperedRunePower {
        // Reference to TemperData's private _tempItem, the item that tempering works on.
        internal static readonly AccessTools.FieldRef<TemperData, MagicItem> Updated = AccessTools.FieldRefAccess<TemperData, MagicItem>("_tempItem")!;

        // Legacy marks come first so the source effects have records; then records and extras are
        // copied by index from the item's effects and socket effects to _tempItem's.
        static void Postfix(TemperData __instance, ItemDrop.ItemData itemData) {
            RuneExtractionPower.LegacyRune(itemData);
            var source = itemData.GetMagicItem();
            RuneExtractionPower.LegacySockets(source);
            var target = Updated(__instance);
            if (target == null) return;
            for (int i = 0; i < source.Effects.Count; i++) RuneExtractionPower.Copy(source.Effects[i], target.Effects[i]);
            for (int i = 0; i < source.Sockets.Count; i++) RuneExtractionPower.Copy(source.Sockets[i]?.Effect, target.Sockets[i]?.Effect);
        }
    }

    // Scale the historical ceiling without changing the extracted effect.
    [HarmonyPatch(typeof(TemperData), nameof(TemperData.GetTemperRange))]
    static class ExtractedTemperingRange {
        /// <summary>
        /// Min, max and increment are all multiplied by Highest: a 2–4 range with step 1 and power
        /// 1.5 becomes 3–6 with step 1.5. With no record the factor is 1, so the range is
        /// unchanged. The new ValueDef carries only these three members.
        /// </summary>
        static void Postfix(MagicItemEffect effect, ref MagicItemEffectDefinition.ValueDef? __result) {
            if (__result == null || MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType)) return;
            float power = RuneExtractionPower.Highest(effect);
            __result = new MagicItemEffectDefinition.ValueDef {
                MinValue = __result.MinValue * power,
                MaxValue = __result.MaxValue * power,
                Increment = __result.Increment * power,
            };
        }
    }

    // The tooltip shows the best extraction power of a rune.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip))]
    [HarmonyPatch(new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    static class RunePowerDescription {
        static void Postfix(ItemDrop.ItemData item, ref string __result) {
            if (!RuneStacks.IsRune(item)) return;
            var effects = item.GetMagicItem()?.Effects;
            // Only runes with exactly one effect, and only effects for which IsValuelessEffect is
            // false.
            if (effects == null || effects.Count != 1 || MagicItemEffectDefinitions.IsValuelessEffect(effects[0].EffectType)) return;
            // RuneHistory shows unmarked runes as 110%; with invariant culture and "0.##", 1.125
            // becomes "112.5" and 1.5 becomes "150".
            string percent = (RuneExtractionPower.RuneHistory(effects[0]) * 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            // A record of exactly 1 gives "100" and adds no line.
            if (percent != "100") __result += "\n\nBest extraction power: " + percent + "%";
        }
    }

    // The tooltip shows the scaled range of a successful temper.
    [HarmonyPatch(typeof(TemperData), nameof(TemperData.GetTooltip))]
    static class ExtractedTemperingPreview {
        /// <summary>
        /// Replaces the ResolveValues call; the definition is ignored and GetTemperRange is called,
        /// so the preview uses the range scaled by ExtractedTemperingRange.
        /// </summary>
        static MagicItemEffectDefinition.ValueDef? Range(MagicItem item, MagicItemEffectDefinition definition, MagicItemEffect effect)
            => TemperData.GetTemperRange(item, effect);

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var code = instructions.ToList();
            var definition = AccessTools.Method(typeof(MagicItemEffectDefinitions), nameof(MagicItemEffectDefinitions.Get), new[] { typeof(string) });
            var effectType = AccessTools.PropertyGetter(typeof(MagicItemEffect), nameof(MagicItemEffect.EffectType));
            var range = AccessTools.Method(typeof(TemperData), nameof(TemperData.ResolveValues));
            int lookup = code.FindIndex(instruction => instruction.Calls(definition));
            // The effect must be the local loaded just before EffectType is read and passed to
            // MagicItemEffectDefinitions.Get; any other shape throws.
            if (lookup < 2 || !code[lookup - 1].Calls(effectType) || !code[lookup - 2].IsLdloc()) throw new InvalidOperationException("EpicLoot's tempering preview affix changed.");
            var effect = code[lookup - 2];
            int found = 0;
            foreach (var instruction in code) {
                if (instruction.Calls(range)) {
                    found++;
                    // The effect load goes in front of the call and takes over its labels and
                    // exception blocks, so branches and try blocks start at the inserted load.
                    yield return new CodeInstruction(effect.opcode, effect.operand).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ExtractedTemperingPreview), nameof(Range));
                }
                yield return instruction;
            }
            // In this iterator the check runs only after every instruction is yielded, so a wrong
            // count throws when Harmony reaches the end.
            if (found != 1) throw new InvalidOperationException("EpicLoot's tempering preview range changed.");
        }
    }
}
