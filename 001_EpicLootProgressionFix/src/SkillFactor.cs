/*
 * Replaces the single Clamp01 call in the game's skill factor with a zero floor, so factors above
 * one survive while negatives still become zero.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillFactor))]
static class SkillFactor
{
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
    Transpilers.CallInstead(
      instructions,
      instruction => instruction.Calls(AccessTools.Method(typeof(UnityEngine.Mathf), nameof(UnityEngine.Mathf.Clamp01))),
      AccessTools.Method(typeof(SkillFactor), nameof(NotNegative)),
      1,
      "Valheim's skill factor changed.");

  /// <summary>
  /// For example 1.25 stays 1.25, and -0.1 becomes 0.
  /// </summary>
  static float NotNegative(float factor) => UnityEngine.Mathf.Max(0, factor);
}
