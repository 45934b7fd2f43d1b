/*
 * Replaces the ordinary weather of Meadows, Black Forest, Plains and Ocean with one shared set of
 * five environments. A postfix on EnvMan.GetAvailableEnvironments keeps only the entries flagged
 * as Ashlands or Deep North overrides and puts the shared set in front of them. Initialize must
 * run once with the integration harmony instance to install that postfix and hook the clear-weight
 * setting. Built lists are cached per biome and thrown away when the EnvMan instance changes or
 * the clear weight is edited.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using static EpicLootProgressionFix.Plugin;

namespace EpicLootProgressionFix;

internal static class SharedWeather
{
  /// <summary>
  /// GetEnv is found by name through reflection, so if it is renamed or re-signed, building this
  /// delegate fails when the class is first used.
  /// </summary>
  private static readonly Func<EnvMan, string, EnvSetup> GetEnvironment = AccessTools.MethodDelegate<Func<EnvMan, string, EnvSetup>>(AccessTools.Method(typeof(EnvMan), "GetEnv", [typeof(string)]));
  /// <summary>
  /// Cached shared entries per biome; the same EnvEntry objects are inserted into every result for
  /// that biome.
  /// </summary>
  private static readonly Dictionary<Heightmap.Biome, List<EnvEntry>> Choices = [];
  private static EnvMan owner;

  internal static void Initialize(IntegrationPatches harmony)
  {
    harmony.Patch(
      AccessTools.Method(typeof(EnvMan), nameof(EnvMan.GetAvailableEnvironments), null),
      postfix: new(typeof(SharedWeather), nameof(ShareConditions)));
    // Clearing is enough, because the next lookup rebuilds the lists with the new weight.
    Plugin.ClearWeatherWeight.SettingChanged += (sender, arguments) => Choices.Clear();
  }

  private static void ShareConditions(EnvMan __instance, BiomeSector __0, List<EnvEntry> __result)
  {
    // Any other biome, or a null list, is returned untouched.
    if (__result is null ||
      __0.Biome is not Heightmap.Biome.Meadows and not Heightmap.Biome.BlackForest
        and not Heightmap.Biome.Plains and not Heightmap.Biome.Ocean) return;
    // A new EnvMan may hold different EnvSetup objects, so the cache built from the old one is
    // dropped.
    if (!ReferenceEquals(owner, __instance))
    {
      owner = __instance;
      Choices.Clear();
    }
    if (!Choices.TryGetValue(__0.Biome, out List<EnvEntry> shared))
      Choices[__0.Biome] = shared = BuildChoices(__instance, __0.Biome);
    // For example, [A, B, ashOverride] becomes [ashOverride], and after the insert it becomes
    // [Rain, LightRain, Misty, Clear, ThunderStorm, ashOverride].
    __result.RemoveAll(entry => !entry.m_ashlandsOverride && !entry.m_deepnorthOverride);
    __result.InsertRange(0, shared);
  }

  private static List<EnvEntry> BuildChoices(EnvMan environment, Heightmap.Biome biome)
  {
    List<EnvEntry> choices = new(5);
    // Weights are relative. With a clear weight of 1 the total is 6, so Misty is picked 2 times in
    // 6 and each other preset 1 time in 6.
    foreach ((string name, float weight) in new (string, float)[]
    {
      ("Rain", 1f),
      ("LightRain", 1f),
      ("Misty", 2f),
      ("Clear", Plugin.ClearWeatherWeight.Value),
      ("ThunderStorm", 1f)
    })
    {
      // A missing preset throws instead of leaving a gap in the list.
      EnvSetup preset = GetEnvironment(environment, name) ?? throw new InvalidOperationException($"Missing shared weather: {name}");
      // Only Clear, and only in Black Forest or Plains, is given that biome's own lighting.
      if (name == "Clear" && biome is Heightmap.Biome.BlackForest or Heightmap.Biome.Plains)
        preset = FairWeather(preset, GetEnvironment(environment,
          biome == Heightmap.Biome.BlackForest ? "DeepForest Mist" : "Heath clear"));
      choices.Add(new()
      {
        m_environment = preset.m_name,
        m_env = preset,
        m_weight = weight
      });
    }
    return choices;
  }

  /// <summary>
  /// Starts from a clone of the clear preset and copies over the name, light, fog and
  /// ambient-occlusion fields of the lighting preset. Every field not assigned here keeps Clear's
  /// value.
  /// </summary>
  private static EnvSetup FairWeather(EnvSetup clear, EnvSetup lighting)
  {
    if (lighting is null) throw new InvalidOperationException("Missing biome fair-weather lighting.");
    EnvSetup preset = clear.Clone();
    // The entry then carries the lighting preset's name, for example "Heath clear" rather than
    // "Clear".
    preset.m_name = lighting.m_name;
    preset.m_ambColorDay = lighting.m_ambColorDay;
    preset.m_ambColorNight = lighting.m_ambColorNight;
    preset.m_sunColorMorning = lighting.m_sunColorMorning;
    preset.m_sunColorDay = lighting.m_sunColorDay;
    preset.m_sunColorEvening = lighting.m_sunColorEvening;
    preset.m_sunColorNight = lighting.m_sunColorNight;
    preset.m_lightIntensityDay = lighting.m_lightIntensityDay;
    preset.m_lightIntensityNight = lighting.m_lightIntensityNight;
    preset.m_sunAngle = lighting.m_sunAngle;
    preset.m_fogColorMorning = lighting.m_fogColorMorning;
    preset.m_fogColorDay = lighting.m_fogColorDay;
    preset.m_fogColorEvening = lighting.m_fogColorEvening;
    preset.m_fogColorNight = lighting.m_fogColorNight;
    preset.m_fogColorSunMorning = lighting.m_fogColorSunMorning;
    preset.m_fogColorSunDay = lighting.m_fogColorSunDay;
    preset.m_fogColorSunEvening = lighting.m_fogColorSunEvening;
    preset.m_fogColorSunNight = lighting.m_fogColorSunNight;
    preset.m_ambientOcclusionColor = lighting.m_ambientOcclusionColor;
    preset.m_aoIntensityMorning = lighting.m_aoIntensityMorning;
    preset.m_aoIntensityDay = lighting.m_aoIntensityDay;
    preset.m_aoIntensityEvening = lighting.m_aoIntensityEvening;
    preset.m_aoIntensityNight = lighting.m_aoIntensityNight;
    return preset;
  }
}
