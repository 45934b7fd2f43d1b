/*
 * Replaces StarLevelSystem's whole-number per-star loot multiplier with a fractional one when its
 * PerLevel loot style is selected, and pins some of its world multipliers to one. StarLootScaling
 * finds the mod's private members by reflection. It then rewrites Valheim's
 * CharacterDrop.GenerateDropList so the stored level multiplier passes through Begin. Begin
 * computes this drop's multiplier into static fields that ScaleChance and ScaleAmount read later
 * in the same call. StarLevelWorldBalance forces the level-up rate and creature size factor to 1
 * and removes the enemy damage rate from the death nova.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class StarLootScaling
{
    /// <summary>
    /// Reads the drop component's private m_character field, which Begin uses to get the dying
    /// character's level.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterDrop, Character> CharacterOf = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

    private static ConfigEntry<float> perLevelScale;
    private static FieldInfo lootStyle;
    private static object perLevelStyle;
    private static MethodInfo distanceBonusOf;
    private static PropertyInfo minimumBonus, maximumBonus;
    /// <summary>
    /// Begin sets smooth and multiplier for each drop list, and ScaleChance and ScaleAmount read
    /// them later in the same GenerateDropList run, so the values only hold until the next Begin
    /// call.
    /// </summary>
    private static bool smooth;
    private static float multiplier;

    internal static void Initialize(IntegrationPatches harmony)
    {
        // Does nothing without StarLevelSystem; otherwise every member below must resolve, or it
        // throws before any patch is applied.
        if (!StarLevelSystem.Installed) return;
        Assembly assembly = StarLevelSystem.Assembly;
        Type factors = assembly.GetType("StarLevelSystem.modules.Loot.LootStyles");
        Type distance = assembly.GetType("StarLevelSystem.common.DataObjects+DistanceLootModifier");
        perLevelScale = AccessTools.Field(assembly.GetType("StarLevelSystem.common.ValConfig"), "PerLevelLootScale")?.GetValue(null) as ConfigEntry<float>;
        lootStyle = AccessTools.Field(factors, "SelectedLootFactor");
        // Stays null unless the field is an enum with a PerLevel member, which the check below
        // turns into a failure.
        perLevelStyle = lootStyle is not null && lootStyle.FieldType.IsEnum && Enum.IsDefined(lootStyle.FieldType, "PerLevel") ? Enum.Parse(lootStyle.FieldType, "PerLevel") : null;
        // The settings lookup takes the distance modifier by reference, so MakeByRefType is needed
        // for the overload to match.
        distanceBonusOf = distance is null ? null : AccessTools.Method(factors, "SelectCharacterLootSettings", new[] { typeof(Character), distance.MakeByRefType() });
        minimumBonus = AccessTools.Property(distance, "MinAmountScaleFactorBonus");
        maximumBonus = AccessTools.Property(distance, "MaxAmountScaleFactorBonus");
        MethodInfo customAmount = distance is null ? null : AccessTools.Method(factors, "MultiplyLootPerLevel", new[] { typeof(int), typeof(int), distance, typeof(float), typeof(StringBuilder) });
        if (perLevelScale is null || perLevelStyle is null || distanceBonusOf is null || minimumBonus is null || maximumBonus is null || customAmount is null)
            throw new InvalidOperationException("StarLevelSystem's loot scaling changed.");

        Type patch = typeof(StarLootScaling);
        // Priority.Last makes this transpiler see the method after other transpilers, so its
        // exact-count checks apply to the final instruction stream.
        harmony.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), transpiler: new HarmonyMethod(patch, nameof(ScaleLevelMultiplier)) { priority = Priority.Last });
        harmony.Patch(customAmount, prefix: new HarmonyMethod(patch, nameof(ScaleCustomAmount)));
    }

    /// <summary>
    /// Treats local 1 as the level multiplier: its one store is routed through Begin, a read
    /// followed by mul becomes a ScaleAmount call, and a read converted to float gets ScaleChance
    /// appended. Any other count of matches throws, so the patch fails at load instead of scaling
    /// the wrong value.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScaleLevelMultiplier(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        int begin = 0, chance = 0, amount = 0, unrelated = 0;
        for (int index = 0; index < code.Count; ++index)
        {
            if (code[index].opcode == OpCodes.Stloc_1)
            {
                // Begin takes the value about to be stored plus the drop (argument 0) and returns
                // the value unchanged; moving the labels keeps jumps that targeted the store
                // landing before the inserted call.
                code.InsertRange(index, new[] {
                    new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]),
                    CodeInstruction.Call(typeof(StarLootScaling), nameof(Begin))
                });
                // Moves to the original store so the next step continues past it rather than
                // revisiting the inserted call.
                index += 2;
                ++begin;
            }
            else if (code[index].opcode == OpCodes.Ldloc_1)
            {
                CodeInstruction next = index + 1 < code.Count ? code[index + 1] : null;
                if (next?.opcode == OpCodes.Mul)
                {
                    // The mul's two operands, amount and multiplier, become ScaleAmount's
                    // arguments, so nothing needs inserting.
                    next.opcode = OpCodes.Call;
                    next.operand = AccessTools.Method(typeof(StarLootScaling), nameof(ScaleAmount));
                    ++amount;
                }
                else if (next?.opcode == OpCodes.Conv_R4 || (next?.operand as MethodInfo)?.ReturnType == typeof(float))
                {
                    // Placed after the conversion or float-returning call, so ScaleChance receives
                    // the float multiplier and its result replaces it on the stack.
                    code.Insert(index + 2, CodeInstruction.Call(typeof(StarLootScaling), nameof(ScaleChance)));
                    ++chance;
                }
                else ++unrelated;
            }
        }
        if (begin != 1 || chance != 1 || amount != 1 || unrelated != 0)
            throw new InvalidOperationException("Valheim's drop level multiplier changed.");
        return code;
    }

    /// <summary>
    /// With no character, or another loot style selected, smooth is false and the later calls keep
    /// Valheim's integer behaviour. Otherwise stars is level minus one, never below zero; level 3
    /// with PerLevelLootScale 0.5 and no bonus gives 1 + 2 × 0.5 = 2.
    /// </summary>
    private static int Begin(int levelMultiplier, CharacterDrop drop)
    {
        Character character = CharacterOf(drop);
        smooth = character && lootStyle.GetValue(null).Equals(perLevelStyle);
        if (smooth)
        {
            int stars = Math.Max(0, character.GetLevel() - 1);
            float bonus = 0f;
            if (stars > 0)
            {
                object[] arguments = { character, null };
                // Reflection writes the by-reference modifier back into arguments[1]; a null there
                // gives no bonus.
                distanceBonusOf.Invoke(null, arguments);
                bonus = BonusOf(arguments[1]);
            }
            multiplier = Multiplier(stars, 1f, bonus);
        }
        return levelMultiplier;
    }

    private static float ScaleChance(float levelMultiplier) => smooth ? multiplier : levelMultiplier;
    /// <summary>
    /// With smooth scaling, amount 3 at multiplier 1.5 gives 4.5, which RandomRound turns into 4 or
    /// 5 with equal chance.
    /// </summary>
    private static int ScaleAmount(int amount, int levelMultiplier) => smooth ? RandomRound(amount * multiplier) : amount * levelMultiplier;

    /// <summary>
    /// Runs StarLevelSystem's per-level amount method unchanged unless the PerLevel style is
    /// selected. The second integer is treated as a level and the float as Multiplier's share, and
    /// returning false substitutes the randomly rounded result.
    /// </summary>
    private static bool ScaleCustomAmount(int __0, int __1, object __2, float __3, ref int __result)
    {
        if (!lootStyle.GetValue(null).Equals(perLevelStyle)) return true;
        __result = RandomRound(__0 * Multiplier(Math.Max(0, __1 - 1), __3, BonusOf(__2)));
        return false;
    }

    /// <summary>
    /// Zero stars or a zero share yields exactly 1; the bonus is added to the configured per-star
    /// scale before multiplying.
    /// </summary>
    private static float Multiplier(int stars, float share, float bonus) => 1f + stars * share * (perLevelScale.Value + bonus);
    /// <summary>
    /// Draws a fresh bonus between the modifier's minimum and maximum on each call.
    /// </summary>
    private static float BonusOf(object distanceBonus) => distanceBonus is null ? 0f : UnityEngine.Random.Range((float)minimumBonus.GetValue(distanceBonus), (float)maximumBonus.GetValue(distanceBonus));
    /// <summary>
    /// Rounds up with probability equal to the fraction, keeping the expected value: 2.3 becomes 3
    /// thirty percent of the time, otherwise 2.
    /// </summary>
    private static int RandomRound(float amount) { int whole = Mathf.FloorToInt(amount); return UnityEngine.Random.value < amount - whole ? whole + 1 : whole; }
}

/// <summary>
/// Makes StarLevelSystem's world-dependent rates constant: the level-up rate and creature size
/// factor report 1, and the death nova ignores the game's enemy damage rate.
/// </summary>
internal static class StarLevelWorldBalance
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed) return;
        Type rates = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.WorldRates", true);
        MethodInfo levelUp = AccessTools.PropertyGetter(rates, "LevelUpRate");
        MethodInfo size = AccessTools.Method(rates, "CreatureSizeFactor");
        MethodInfo nova = AccessTools.Method(StarLevelSystem.Assembly.GetType("StarLevelSystem.Modifiers.DeathNova+DeathNovaOnDeathPatch", true), "TriggerNova");
        // A missing member or a changed return type throws before any patch is applied.
        if (levelUp?.ReturnType != typeof(float) || size?.ReturnType != typeof(float) || nova is null)
            throw new InvalidOperationException("StarLevelSystem's world multipliers changed.");

        Type patch = typeof(StarLevelWorldBalance);
        HarmonyMethod keepPackFactor = new(patch, nameof(KeepPackFactor));
        harmony.Patch(levelUp, postfix: keepPackFactor);
        harmony.Patch(size, postfix: keepPackFactor);
        harmony.Patch(nova, transpiler: new HarmonyMethod(patch, nameof(KeepNovaDamage)));
    }

    /// <summary>
    /// Discards the computed value; both float getters share this postfix.
    /// </summary>
    private static void KeepPackFactor(ref float __result) => __result = 1f;

    /// <summary>
    /// Replaces the one load of Game.m_enemyDamageRate with the constant 1. The count check runs
    /// only after every instruction has been yielded, so it fails as Harmony finishes reading the
    /// method.
    /// </summary>
    private static IEnumerable<CodeInstruction> KeepNovaDamage(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo multiplier = AccessTools.Field(typeof(Game), nameof(Game.m_enemyDamageRate));
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.LoadsField(multiplier))
            {
                instruction.opcode = OpCodes.Ldc_R4;
                instruction.operand = 1f;
                ++replaced;
            }
            yield return instruction;
        }
        if (replaced != 1) throw new InvalidOperationException("StarLevelSystem's nova world multiplier changed.");
    }
}
