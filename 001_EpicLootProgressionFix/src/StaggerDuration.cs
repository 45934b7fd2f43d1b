/*
 * Adds SlowStagger as a prefix on EpicLoot's stagger prefix. Because SlowStagger always returns
 * false, the body of that prefix never runs and SlowStagger sets the animator speed instead.
 */
using System.Reflection;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Corrects EpicLoot's stagger-animation prefix, which scales speed from the
/// total seconds stored in `el-sd`.
/// </summary>
internal static class StaggerDuration
{
  internal static void Initialize(IntegrationPatches harmony)
  {
    MethodInfo prefix = AccessTools.Method(
        typeof(ModifyStaggerDuration_CharacterAnimEvent_FixedUpdate_Patch), "Prefix");
    if (prefix == null)
      throw new System.InvalidOperationException(
          "EpicLoot's Stagger Duration moved.");

    harmony.Patch(prefix, new HarmonyMethod(
        typeof(StaggerDuration), nameof(SlowStagger)));
  }

  /// <summary>
  /// __0 and __1 are the patched prefix's parameters by position. Speed becomes the inverse of the
  /// stored seconds, e.g. 4 seconds gives a speed of 0.25; a duration of one second or less leaves
  /// the speed unchanged.
  /// </summary>
  private static bool SlowStagger(Character __0, ref Animator __1)
  {
    if (!__0 || !__1 || !__0.IsStaggering() || __1.speed <= 0.001f)
      return false;

    ZDO zdo = GameFields.CharacterView(__0)?.GetZDO();
    float duration = zdo == null ? 0f :
        zdo.GetFloat("el-sd", 0f);
    if (duration > 1f)
      __1.speed = 1f / duration;
    return false;
  }
}
