/*
 * Caps the loot extension's skill damage factor at one, but only while an area hit that copied its
 * attack's settings is being resolved. The setup postfix marks such area objects in a weak table.
 * The hit prefix saves the shared flag and sets it from that mark. The finalizer restores the
 * saved value even if the hit throws, so nested hits unwind correctly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.Skills_GetRandomSkillRange_Patch), nameof(EpicLoot.MagicItemEffects.Skills_GetRandomSkillRange_Patch.Prefix))]
static class SkillDamageRange
{
  internal static readonly HashSet<Skills.SkillType> DamageSkills = new()
  {
    Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.BloodMagic,
    Skills.SkillType.ElementalMagic, Skills.SkillType.Swords, Skills.SkillType.Clubs,
    Skills.SkillType.Unarmed, Skills.SkillType.Knives, Skills.SkillType.Polearms,
    Skills.SkillType.Spears, Skills.SkillType.Crossbows, Skills.SkillType.Pickaxes,
    Skills.SkillType.WoodCutting,
  };

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var skillFactor = AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillFactor));
    var lerp = AccessTools.Method(typeof(UnityEngine.Mathf), nameof(UnityEngine.Mathf.LerpUnclamped), new[] { typeof(float), typeof(float), typeof(float) });
    var result = instructions.ToList();
    var calls = result.Where(instruction => instruction.Calls(skillFactor)).ToList();
    var inlinedLerps = result.Where(instruction => instruction.Calls(lerp)).ToList();
    // Exactly one factor call and one lerp are required; any other count means the target's shape
    // is unknown, so patching fails loudly instead of rewriting the wrong call.
    if (calls.Count != 1 || inlinedLerps.Count != 1) throw new System.InvalidOperationException("EpicLoot's skill damage range changed.");
    // The call is swapped for a static method taking the same receiver and skill in the same
    // order, so the stack is unchanged; the opcode becomes Call because DamageFactor is static.
    calls[0].opcode = OpCodes.Call;
    calls[0].operand = AccessTools.Method(typeof(SkillDamageRange), nameof(DamageFactor));
    return result;
  }

  internal static float DamageFactor(Skills skills, Skills.SkillType skill)
  {
    var factor = skills.GetSkillFactor(skill);
    // Factors above one, which the factor patch now allows, are cut to one for copied area hits
    // only; for example 1.3 becomes 1 while 0.8 stays 0.8.
    return AreaSkillRoll.Repeated ? UnityEngine.Mathf.Min(factor, 1) : factor;
  }
}

[HarmonyPatch]
static class AreaSkillRoll
{
  static readonly object Copied = new();
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Aoe, object> CopiedHits = new();
  internal static bool Repeated;

  [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
  [HarmonyPostfix]
  static void RememberHit(Aoe __instance, HitData hitData)
  {
    CopiedHits.Remove(__instance);
    if (hitData != null && __instance.m_useAttackSettings) CopiedHits.Add(__instance, Copied);
  }

  [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
  [HarmonyPrefix]
  static void BeginHit(Aoe __instance, out bool __state)
  {
    __state = Repeated;
    Repeated = CopiedHits.TryGetValue(__instance, out _);
  }

  [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
  [HarmonyFinalizer]
  static void EndHit(bool __state) => Repeated = __state;
}
