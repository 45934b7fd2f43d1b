/*
 * Removes waves for fish in water volumes that do not use the global wind. A prefix zeroes the
 * stored wave values before Start and each fixed update. A transpiler sends the single CalcWave
 * call through Wave, which returns 0 for such volumes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Fish in water volumes that do not use the global wind see no waves.
[HarmonyPatch]
internal static class FishWater
{
  /// <summary>
  /// Fish with no volume are left untouched by the prefix.
  /// </summary>
  private static readonly AccessTools.FieldRef<Fish, WaterVolume?> Water = AccessTools.FieldRefAccess<Fish, WaterVolume?>("m_waterVolume");
  private static readonly AccessTools.FieldRef<Fish, float>
    CurrentWave = AccessTools.FieldRefAccess<Fish, float>("m_waterWave"),
    LastWave = AccessTools.FieldRefAccess<Fish, float>("m_lastWave");
  /// <summary>
  /// The exact five-float-argument overload is looked up so the transpiler matches only that call.
  /// </summary>
  private static readonly System.Reflection.MethodInfo CalculateWave = AccessTools.Method(typeof(WaterVolume), nameof(WaterVolume.CalcWave), [typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float)]);
  // Both methods sample the water wave.
  private static IEnumerable<System.Reflection.MethodBase?> TargetMethods()
  {
    yield return AccessTools.Method(typeof(Fish), nameof(Fish.Start));
    yield return AccessTools.Method(typeof(Fish), nameof(Fish.CustomFixedUpdate));
  }
  private static void Prefix(Fish __instance)
  {
    WaterVolume? water = FishWater.Water(__instance);
    // Both the current and the previous wave values are zeroed before the method runs.
    if (water && !water.m_useGlobalWind) FishWater.CurrentWave(__instance) = FishWater.LastWave(__instance) = 0f;
  }
  /// <summary>
  /// Takes the volume as its first argument, followed by CalcWave's own parameters, so the
  /// arguments already on the stack fit this static call.
  /// </summary>
  private static float Wave(WaterVolume water, Vector3 position, float depth, float time, float factor, float bigFactor) => water.m_useGlobalWind ? water.CalcWave(position, depth, time, factor, bigFactor) : 0f;
  // Replaces the native wave sample with Wave.
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => Transpilers.CallInstead(instructions, instruction => instruction.Calls(FishWater.CalculateWave), AccessTools.Method(typeof(FishWater), nameof(FishWater.Wave)), 1, "Fish wave calculation changed; expected one native wave sample.");
}
