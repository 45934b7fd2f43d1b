/*
 * Caches occupied answers for the occupied-zone check inside the game's zone expiry update. The
 * transpiler requires exactly one call to ZNetScene.HaveInstanceInSector and redirects it to the
 * static replacement, which receives the scene as its first argument.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.UpdateTTL))]
internal static class ZoneExpiryChecks {
  static readonly Dictionary<Vector2s, float> OccupiedUntil = new();
  static readonly List<Vector2s> Stale = new();

  static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) =>
    Transpilers.CallInstead(instructions,
      x => x.Calls(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector))),
      AccessTools.Method(typeof(ZoneExpiryChecks), nameof(HaveInstanceInSector)), 1,
      "Valheim's zone expiry changed; expected one occupied-zone check.");

  static bool HaveInstanceInSector(ZNetScene scene, Vector2s sector) {
    var now = Time.time;
    if (OccupiedUntil.TryGetValue(sector, out var checkedUntil) && now < checkedUntil) return true;
    // Empty answers are never cached, and an empty answer drops any entry held for the sector.
    if (!scene.HaveInstanceInSector(sector)) { OccupiedUntil.Remove(sector); return false; }
    // Expired entries are pruned only once 64 are held. They are gathered into Stale first,
    // because the dictionary can't change while it is enumerated.
    if (OccupiedUntil.Count >= 64) {
      foreach (var entry in OccupiedUntil) if (entry.Value < now) Stale.Add(entry.Key);
      foreach (var stale in Stale) OccupiedUntil.Remove(stale);
      Stale.Clear();
    }
    // Example: a sector found occupied at time 10.0 is cached until 11.0. A call at 10.5 returns
    // true without scanning, and the call at 11.0 scans again.
    OccupiedUntil[sector] = now + 1f;
    return true;
  }
}
