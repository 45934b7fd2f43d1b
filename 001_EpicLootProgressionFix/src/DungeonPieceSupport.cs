/*
 * Stops pieces inside dungeon interiors from running their wear update while their dungeon is
 * still loading. Patches on generator Awake and OnDestroy keep a map from zone to the live
 * generator. The UpdateWear prefix looks up the piece's zone in that map, and returning false
 * skips the game's update for that call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
[HarmonyPatch]
internal static class DungeonPieceSupport {
    private const float GeneratorWaitSeconds = 10f;
    private const float RoomWaitSeconds = 120f;
    private static readonly Dictionary<Vector2s, DungeonGenerator> Generators = new();
    private static readonly HashSet<DungeonGenerator> Unfinished = new();
    private static readonly AccessTools.FieldRef<DungeonGenerator, Array> LoadedRooms = AccessTools.FieldRefAccess<DungeonGenerator, Array>("m_loadedRooms");
    private static readonly AccessTools.FieldRef<WearNTear, float> CreateTime = AccessTools.FieldRefAccess<WearNTear, float>("m_createTime");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Awake))]
    private static void Loaded(DungeonGenerator __instance) => Generators[ZoneSystem.GetZone(__instance.transform.position)] = __instance;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.OnDestroy))]
    private static void Unloaded(DungeonGenerator __instance) {
      Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
      // Removes the entry only if it still points at this instance, so a newer generator in the
      // same zone stays mapped.
      if (Generators.TryGetValue(zone, out DungeonGenerator current) && current == __instance) Generators.Remove(zone);
      Unfinished.Remove(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    private static bool Wear(WearNTear __instance, float time) {
      Vector3 position = __instance.transform.position;
      if (!Character.InInterior(position)) return true;
      ZNetView znv = GameFields.WearView(__instance);
      float created = CreateTime(__instance);
      // Pieces not owned here, without a valid view, or with a negative creation time update
      // normally.
      if (!znv || !znv.IsValid() || !znv.IsOwner() || created < 0f) return true;
      float age = time - created;
      if (!Generators.TryGetValue(ZoneSystem.GetZone(position), out DungeonGenerator generator) || !generator) {
        // With no live generator for the zone, updates are held for 10 seconds of piece age; a
        // piece created at time 100 is skipped until time passes 110.
        return age > GeneratorWaitSeconds;
      }
      var rooms = LoadedRooms(generator);
      // A missing or empty room array holds nothing back.
      if (rooms == null || rooms.Length == 0) return true;
      // With rooms present, updates are held for 120 seconds of age. After that they resume, with
      // the warning logged once per generator.
      if (age <= RoomWaitSeconds) return false;
      if (Unfinished.Add(generator)) {
        Debug.LogWarning($"Progression Fix: the dungeon at {generator.transform.position} has not placed all its rooms after {RoomWaitSeconds:0} s; its " +
            "pieces check their support again.");
      }
      return true;
    }
  }
}
