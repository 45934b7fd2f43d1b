/*
 * Rescales and caps skill experience granted by Epic Loot's Inspiration effect. Initialize binds
 * the other experience-modifier patches as delegates and wraps Inspiration's Grant with Begin, a
 * transpiler and End. It also makes Inspiration's own RaiseSkill postfix skip while a grant runs,
 * so raises made by a grant do not run it. Begin applies the normal gain factors to the points,
 * and the rewritten Grant takes its rate from AllocationWorldRate and raises skills through
 * RaiseWithinCap. The shared static state is saved by Begin and restored by End, so nested grants
 * leave it as they found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class InspirationAwards
{
    /// <summary>
    /// Delegate shapes matching the bound patch methods; the ref factor lets each one adjust the
    /// same value in turn.
    /// </summary>
    private delegate void SkillModifier(Skills skills, ref float factor);
    private delegate void TypedSkillModifier(Skills skills, Skills.SkillType type, ref float factor);
    private delegate void BlockSkillModifier(Skills.SkillType type, ref float factor);

    private static SkillModifier quickLearner, heavyGear;
    private static TypedSkillModifier harvesting;
    private static BlockSkillModifier blocking;
    /// <summary>
    /// Null when the fortify plugin is absent, which Begin treats as a multiplier of 1.
    /// </summary>
    private static Func<Skills.Skill, float> fortifyMultiplier;
    private static Func<int> maximumLevelUps;
    /// <summary>
    /// granting is true only between Begin and End; allocationSkill and maximumAwardLevel are read
    /// by RaiseWithinCap during that span.
    /// </summary>
    private static bool granting;
    private static Skills.Skill allocationSkill;
    private static float allocationSkillMultiplier = 1f;
    private static float maximumAwardLevel;

    /// <summary>
    /// Finds a nested patch class inside an Epic Loot effect type and returns the named method on
    /// it.
    /// </summary>
    internal static MethodInfo EffectPatch(string effect, string nested, string method = "Prefix")
    {
        Type outer = ResourcePools.Effect(effect);
        return AccessTools.Method(AccessTools.Inner(outer, nested), method);
    }

    internal static void Initialize(IntegrationPatches harmony)
    {
        quickLearner = AccessTools.MethodDelegate<SkillModifier>(AccessTools.Method(
            ResourcePools.Effect("QuickLearner_Skills_RaiseSkill_Patch"), "Prefix"));
        heavyGear = AccessTools.MethodDelegate<SkillModifier>(
            EffectPatch("IncreaseXPGainFromMovementPenalty", "RaiseSkill_Patch", "Prefix"));
        harvesting = AccessTools.MethodDelegate<TypedSkillModifier>(
            EffectPatch("IncreaseHarvestXPGain", "RaiseSkill_Patch", "Prefix"));
        blocking = AccessTools.MethodDelegate<BlockSkillModifier>(AccessTools.Method(
            ResourcePools.Effect("DayNightBlockXP_Patch"), "GainDayNightXPOnBlock"));
        Type inspiration = ResourcePools.Effect("Inspiration");
        maximumLevelUps = AccessTools.MethodDelegate<Func<int>>(AccessTools.Method(
            inspiration, "GetMaxLevelUpsPerProc"));

        if (PluginIds.TryGet("dethkube.Valheim.FortifySkillsReborn", out var fortified))
        {
            // Bound to the plugin instance, because GetActiveSkillXPMult is called as an instance
            // method.
            fortifyMultiplier = AccessTools.MethodDelegate<Func<Skills.Skill, float>>(
                AccessTools.Method(fortified.Instance.GetType(), "GetActiveSkillXPMult"),
                fortified.Instance);
        }

        // A prefix on the postfix: returning false from AllowProc skips Inspiration's own postfix.
        harmony.Patch(EffectPatch("Inspiration", "RaiseSkill_Patch", "Postfix"),
            prefix: new HarmonyMethod(typeof(InspirationAwards), nameof(AllowProc)));
        // The finalizer runs even when Grant throws, so End always restores the saved state.
        harmony.Patch(AccessTools.Method(inspiration, "Grant"),
            prefix: new HarmonyMethod(typeof(InspirationAwards), nameof(Begin)),
            transpiler: new HarmonyMethod(typeof(InspirationAwards), nameof(Allocation)),
            finalizer: new HarmonyMethod(typeof(InspirationAwards), nameof(End)));
    }

    private static bool AllowProc() => !granting;

    private static void Begin(Skills skills, Skills.Skill skill, ref float points,
        out (bool Granting, float Multiplier, Skills.Skill Skill, float Maximum) __state)
    {
        __state = (granting, allocationSkillMultiplier, allocationSkill, maximumAwardLevel);
        granting = true;
        allocationSkill = skill;
        // Example: level 20 with 3 level-ups per proc gives a cap of 23; the level is checked
        // before each raise, so the last raise may pass 23.
        maximumAwardLevel = skill.m_level + maximumLevelUps();

        float factor = 1f;
        Player.m_localPlayer.GetSEMan().ModifyRaiseSkill(skill.m_info.m_skill, ref factor);
        quickLearner(skills, ref factor);
        heavyGear(skills, ref factor);
        harvesting(skills, skill.m_info.m_skill, ref factor);
        blocking(skill.m_info.m_skill, ref factor);
        // Set here, before Grant's body runs, because the rewritten Grant reads it through
        // AllocationWorldRate.
        allocationSkillMultiplier = fortifyMultiplier?.Invoke(skill) ?? 1f;
        // Example: 10 points, factor 1.5, gain rate 1 and multiplier 2 give 30; a negative result
        // clamps to 0.
        points = Mathf.Max(0, points * factor * Game.m_skillGainRate * allocationSkillMultiplier);
    }

    private static Exception End(
        (bool Granting, float Multiplier, Skills.Skill Skill, float Maximum) __state,
        Exception __exception)
    {
        granting = __state.Granting;
        allocationSkillMultiplier = __state.Multiplier;
        allocationSkill = __state.Skill;
        maximumAwardLevel = __state.Maximum;
        // Returning the exception rethrows it; null means Grant finished normally.
        return __exception;
    }

    private static void RaiseWithinCap(Skills skills, Skills.SkillType type, float factor)
    {
        // The cap is always checked on the allocation skill's level, whichever skill type is being
        // raised.
        if (allocationSkill.m_level < maximumAwardLevel)
        {
            skills.RaiseSkill(type, factor);
        }
    }

    private static float AllocationWorldRate() => Game.m_skillGainRate * allocationSkillMultiplier;

    /// <summary>
    /// AllocationWorldRate takes no arguments and returns a float, so it stands in for the field
    /// load. RaiseWithinCap takes the Skills instance as its first parameter, so it consumes the
    /// same stack as the instance RaiseSkill call.
    /// </summary>
    private static IEnumerable<CodeInstruction> Allocation(IEnumerable<CodeInstruction> instructions) =>
        instructions.CallInstead(ins => ins.LoadsField(AccessTools.Field(typeof(Game), nameof(Game.m_skillGainRate))),
                AccessTools.Method(typeof(InspirationAwards), nameof(AllocationWorldRate)), 1,
                "EpicLoot's Inspiration allocator changed.")
            .CallInstead(ins => ins.Calls(AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill))),
                AccessTools.Method(typeof(InspirationAwards), nameof(RaiseWithinCap)), 2,
                "EpicLoot's Inspiration skill awards changed.");
}
