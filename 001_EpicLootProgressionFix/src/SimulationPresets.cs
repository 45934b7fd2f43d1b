/*
 * Limits simulation distance to three levels, 2 to 4, labelled low, medium and high. It sets 4 on
 * first launch and keeps graphics presets from overwriting the player's choice. It also tracks
 * projectiles, so a lower distance is held back while the local player owns one still in flight.
 * InitializePreference then reruns the server handshake once after such a deferral. For near radii
 * 2 and 3, zone coverage becomes a square check. The projectile list and the waiting flag are
 * reset on ZNet.Shutdown.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Valheim.SettingsGui;
using static EpicLootProgressionFix.Plugin;

namespace EpicLootProgressionFix;

internal static class SimulationPresets
{
  /// <summary>
  /// Platform preference key set to 1 once the first-launch default has been written.
  /// </summary>
  private const string Initialized = "ProgressionFixSimulationPresets";
  private static readonly List<Projectile> Projectiles = [];
  /// <summary>
  /// Reflection accessors for private fields, read and written directly below.
  /// </summary>
  private static readonly AccessTools.FieldRef<Projectile, bool> Hit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
  private static readonly AccessTools.FieldRef<ZNet, SimulationDistance> AppliedDistance = AccessTools.FieldRefAccess<ZNet, SimulationDistance>("m_simulationDistance");
  private static readonly AccessTools.FieldRef<GraphicsSettingsManager, GraphicsSettingsState> PlayerSettings = AccessTools.FieldRefAccess<GraphicsSettingsManager, GraphicsSettingsState>("m_currentPlayerSettings");
  private static bool preferenceReady;
  private static bool waitingForProjectiles;

  /// <summary>
  /// Clamps the near level, so 7 becomes 4 and 1 becomes 2; the second argument is always 2 and the
  /// third false.
  /// </summary>
  internal static SimulationDistance Distance(int level) => new(Mathf.Clamp(level, 2, 4), 2, false);

  internal static SimulationDistance Normalize(SimulationDistance distance) => Distance(distance.NearSimulationDistance);

  /// <summary>
  /// 50 units per level, so 100 to 200; level 3 gives 150.
  /// </summary>
  internal static float Radius(SimulationDistance distance) => 50 * Mathf.Clamp(distance.NearSimulationDistance, 2, 4);

  /// <summary>
  /// Without a ZNet, level 4 is assumed, which gives 200.
  /// </summary>
  internal static float LocalRadius => Radius(ZNet.instance == null ? Distance(4) : ZNet.instance.GetSyncedSimulationDistance());

  internal static SimulationDistance AfterProjectiles(SimulationDistance selected)
  {
    ZNet net = ZNet.instance;
    // Only a lowering on a networked, non-dedicated instance can be deferred; raising or keeping
    // the level passes straight through.
    if (net == null || net.IsDedicated() || selected.NearSimulationDistance >= AppliedDistance(net).NearSimulationDistance)
      return selected;
    // Iterates backwards so destroyed projectiles can be removed while scanning.
    for (int index = Projectiles.Count - 1; index >= 0; index--)
    {
      Projectile projectile = Projectiles[index];
      if (!projectile) Projectiles.RemoveAt(index);
      else if (!Hit(projectile) && projectile.TryGetComponent(out ZNetView view) && view.IsValid() && view.IsOwner())
      {
        waitingForProjectiles = true;
        return AppliedDistance(net);
      }
    }
    return selected;
  }

  internal static void InitializePreference()
  {
    // Returns early once the default has been handled and no deferral is pending.
    if (preferenceReady && !waitingForProjectiles) return;
    // The flag is cleared before the handshake, so each deferral is retried once.
    if (waitingForProjectiles && ZNet.instance != null)
    {
      waitingForProjectiles = false;
      ZNet.instance.SimulationDistanceServerHandshake();
    }
    // Headless graphics and dedicated servers never touch the player's graphics preference.
    if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
      ZNet.instance != null && ZNet.instance.IsDedicated()) return;
    if (preferenceReady || GraphicsSettingsManager.Instance == null) return;
    preferenceReady = true;
    // Only the first launch writes 4; afterwards, the player's stored choice is left as it is.
    if (PlatformPrefs.GetInt(Initialized) != 0) return;
    PlayerSettings(GraphicsSettingsManager.Instance).m_simulationDistance = 4;
    PlatformPrefs.SetInt("SimulationDistance", 4);
    PlatformPrefs.SetInt(Initialized, 1);
    PlatformPrefs.Save();
  }

  [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
  private static class Shot
  {
    private static void Postfix(Projectile __instance)
    {
      // Destroyed projectiles are pruned, and Contains keeps the same projectile from being added
      // twice.
      Projectiles.RemoveAll(projectile => !projectile);
      if (!Projectiles.Contains(__instance)) Projectiles.Add(__instance);
    }
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
  private static class EndSession
  {
    private static void Postfix()
    {
      Projectiles.Clear();
      waitingForProjectiles = false;
    }
  }

  [HarmonyPatch(typeof(GraphicsSettingIntExtentions), nameof(GraphicsSettingIntExtentions.GetRange))]
  private static class SliderRange
  {
    private static void Postfix(GraphicsSettingInt obj, ref RangeIntInclusive __result)
    {
      // Other sliders keep their original ranges.
      if (obj == GraphicsSettingInt.SimulationDistance) __result = new(2, 4);
    }
  }

  [HarmonyPatch(typeof(Valheim.SettingsGui.GraphicsSettings), nameof(Valheim.SettingsGui.GraphicsSettings.GetSimulationDistanceText))]
  private static class Label
  {
    private static bool Prefix(int level, ref string __result)
    {
      // Level 2 or lower reads low, 3 reads medium and anything above reads high.
      __result = Localization.instance.Localize(level <= 2 ? "$settings_low" : level == 3 ? "$settings_medium" : "$settings_high");
      return false;
    }
  }

  [HarmonyPatch(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.LoadGraphicsSettingsFromPlayerPrefs))]
  private static class Load
  {
    private static void Postfix(ref GraphicsSettingsState ___m_currentPlayerSettings)
    {
      // Before the first-launch flag is set the value is forced to 4; after that it is only
      // clamped into 2 to 4.
      ___m_currentPlayerSettings.m_simulationDistance = PlatformPrefs.GetInt(Initialized) == 0 ? 4 :
        Mathf.Clamp(___m_currentPlayerSettings.m_simulationDistance, 2, 4);
    }
  }

  [HarmonyPatch(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.SetGraphicsSettingsFromPreset),
    [typeof(GraphicsModeConfiguration), typeof(GraphicsSettingsState), typeof(GraphicsSettingsPreset), typeof(bool)],
    [ArgumentType.Normal, ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Normal])]
  private static class PreserveChoice
  {
    /// <summary>
    /// The clamped value carried in __state is written back after the preset is applied, so
    /// choosing a preset never changes simulation distance.
    /// </summary>
    private static void Prefix(ref GraphicsSettingsState state, out int __state) =>
      __state = Mathf.Clamp(state.m_simulationDistance, 2, 4);

    private static void Postfix(ref GraphicsSettingsState state, int __state) =>
      state.m_simulationDistance = __state;
  }

  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.ZonesWithinRadius))]
  private static class NearCoverage
  {
    private static void Postfix(Vector2s zoneA, Vector2s zoneB, int zoneRadius, bool ghostZone, ref bool __result)
    {
      // Ghost zones and other radii keep the original result. For radius 2, zones (0,0) and (2,2)
      // count as within range because both axis differences are at most 2.
      if (!ghostZone && (zoneRadius == 2 || zoneRadius == 3))
        __result = Math.Abs(zoneA.x - zoneB.x) <= zoneRadius && Math.Abs(zoneA.y - zoneB.y) <= zoneRadius;
    }
  }
}
