/*
 * Changes EpicLoot's random skill range roll to use DamageFactor instead of the plain skill
 * factor. Above level 100, this lets the excess add to a factor capped at 1. The transpiler
 * requires exactly one GetSkillFactor call and one LerpUnclamped call before retargeting the
 * factor call. DamageSkills lists the skills the bonus display treats the same way.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Skills_GetRandomSkillRange_Patch), "Prefix")]
internal static class SkillDamageRange
{
    // Replaces the single skill factor call of EpicLoot's range roll with the damage factor.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var skillFactor = AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillFactor));
        var lerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.LerpUnclamped),
            new[] { typeof(float), typeof(float), typeof(float) });
        // The filtered copies only count occurrences. They hold the same instruction objects, so
        // editing replaced[0] edits code.
        List<CodeInstruction> code = new List<CodeInstruction>(instructions),
            replaced = new List<CodeInstruction>(code), interpolated = new List<CodeInstruction>(code);
        replaced.RemoveAll(instruction => !instruction.Calls(skillFactor));
        interpolated.RemoveAll(instruction => !instruction.Calls(lerp));
        if (replaced.Count != 1 || interpolated.Count != 1)
        {
            throw new System.InvalidOperationException("EpicLoot's skill damage range changed.");
        }

        // A static call with the same argument order, Skills then skill type, leaves the stack
        // unchanged.
        replaced[0].opcode = OpCodes.Call;
        replaced[0].operand = AccessTools.Method(typeof(SkillDamageRange), nameof(DamageFactor));
        return code;
    }

    internal static float DamageFactor(Skills skills, Skills.SkillType skill)
    {
        float factor = skills.GetSkillFactor(skill);
        // A repeated area roll never goes above a factor of 1.
        if (AreaSkillRoll.Repeated)
        {
            return Mathf.Min(factor, 1f);
        }
        float level = skills.GetSkillLevel(skill);
        // At level 120, a factor of at least 1 gives 1 + 0.2 = 1.2. At level 80, the plain factor
        // is returned.
        return level <= 100f ? factor : Mathf.Min(factor, 1f) + (level - 100f) / 100f;
    }

    /// <summary>
    /// Used by SkillBonusDisplay to choose the factor. The range transpiler does not read it.
    /// </summary>
    internal static readonly HashSet<Skills.SkillType> DamageSkills = new HashSet<Skills.SkillType>
    {
        Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
        Skills.SkillType.Polearms, Skills.SkillType.Spears,
        Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows,
        Skills.SkillType.Unarmed, Skills.SkillType.ElementalMagic,
        Skills.SkillType.BloodMagic, Skills.SkillType.Pickaxes,
        Skills.SkillType.WoodCutting
    };
}
