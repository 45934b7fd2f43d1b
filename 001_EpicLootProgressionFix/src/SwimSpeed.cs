/*
 * Routes UpdateSwimming's swim-speed read through a skill-scaled value for players.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Native swimming speed times (1 + 25% of the Swimming skill factor) for players.
// `UpdateSwimming` contains exactly one read of `m_swimSpeed`, which is replaced.
[HarmonyPatch(typeof(Character), "UpdateSwimming")]
internal static class SwimSpeed
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        instructions.CallInstead(instruction => instruction.LoadsField(AccessTools.Field(typeof(Character), "m_swimSpeed")),
                                 AccessTools.Method(typeof(SwimSpeed), nameof(WithSkill)), occurrences: 1,
                                 fallback: "Valheim's swimming speed read changed.");

    /// <summary>
    /// A skill factor of 0.6 gives 1 + 0.25 × 0.6 = 1.15, so a base speed of 2 becomes 2.3; at
    /// factor 1 the boost is 25%.
    /// </summary>
    internal static float WithSkill(Character character) =>
        character.m_swimSpeed * (character.IsPlayer() ? 1f + 0.25f * character.GetSkillFactor(Skills.SkillType.Swim) : 1f);
}
