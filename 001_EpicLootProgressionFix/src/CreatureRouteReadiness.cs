/*
 * Keeps creatures chasing a goal while the navigation tile at their position or target is not
 * built yet. The FindPath postfix marks an eligible creature in Waiting when its search fails and
 * either end's tile is unbuilt. A failure while marked sets keepDestination, and the MoveTo
 * postfix that follows turns a true result into false. The FindPath prefix hurries retries for
 * marked creatures and pokes loaded zones between creature and target. Companions may also step
 * straight ahead over solid, dry ground.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class CreatureRouteReadiness {
  /// <summary>
  /// Written by the FindPath postfix and read by the next MoveTo postfix; both MoveTo hooks clear
  /// it, so one failed search affects at most one move.
  /// </summary>
  private static bool keepDestination;

  private static readonly Func<Pathfinding, Vector3, Pathfinding.AgentType, Vector3Int> TileId =
      AccessTools.MethodDelegate<Func<Pathfinding, Vector3, Pathfinding.AgentType, Vector3Int>>(
          AccessTools.Method(typeof(Pathfinding), "GetTile",
              new[] {typeof(Vector3), typeof(Pathfinding.AgentType)}));

  private static readonly Func<Pathfinding, Vector3Int, bool> TileBuilt = MakeTileBuilt(
      AccessTools.Inner(typeof(Pathfinding), "NavMeshTile"));

  private static Func<Pathfinding, Vector3Int, bool> MakeTileBuilt(Type tile) {
    // Running the static constructor makes both field lookups in Tiles<T> resolve while this
    // delegate is built, not on the first query.
    RuntimeHelpers.RunClassConstructor(typeof(Tiles<>).MakeGenericType(tile).TypeHandle);
    return (Func<Pathfinding, Vector3Int, bool>)Delegate.CreateDelegate(
        typeof(Func<Pathfinding, Vector3Int, bool>),
        AccessTools.Method(typeof(CreatureRouteReadiness), nameof(Built)).MakeGenericMethod(tile));
  }

  /// <summary>
  /// A tile counts as built only when the dictionary holds the id, the entry is not null and its
  /// mesh instance is valid; a missing id yields false.
  /// </summary>
  private static bool Built<T>(Pathfinding navigation, Vector3Int id) where T : class {
    return Tiles<T>.All(navigation).TryGetValue(id, out T tile) && tile != null && Tiles<T>.Mesh(tile).valid;
  }

  private static class Tiles<T> where T : class {
    internal static readonly AccessTools.FieldRef<Pathfinding, Dictionary<Vector3Int, T>> All =
        AccessTools.FieldRefAccess<Pathfinding, Dictionary<Vector3Int, T>>("m_tiles");

    internal static readonly AccessTools.FieldRef<T, NavMeshDataInstance> Mesh =
        AccessTools.FieldRefAccess<T, NavMeshDataInstance>("m_instance");
  }

  private static readonly Action<Pathfinding, Vector3, Pathfinding.AgentType> Poke =
      AccessTools.MethodDelegate<Action<Pathfinding, Vector3, Pathfinding.AgentType>>(
          AccessTools.Method(typeof(Pathfinding), "PokeArea"));

  /// <summary>
  /// Weak keys let destroyed AI objects drop out without cleanup; Marker is only a shared
  /// placeholder value.
  /// </summary>
  private static readonly ConditionalWeakTable<BaseAI, object> Waiting = new ConditionalWeakTable<BaseAI, object>();
  private static readonly object Marker = new object();

  private static bool Eligible(BaseAI ai) {
    Character character = GameFields.AiCharacter(ai);
    ZNetView view = GameFields.AiView(ai);
    // A creature with a non-empty bounty id is eligible regardless of every state check below.
    if (view && view.IsValid() && view.GetZDO().GetString(BountyCreature.IdKey).Length > 0) {
      return true;
    }

    Attack attack = character is Humanoid humanoid ? GameFields.CurrentAttack(humanoid) : null;
    return character && !character.IsPlayer() && character.IsOwner() && !character.IsDead() &&
        !character.IsFlying() && !character.IsSwimming() && !character.HaveRider() &&
        !character.InAttack() &&
        (attack == null || attack.IsDone()) &&
        !character.IsStaggering() &&
        (ai as MonsterAI)?.IsCharging() != true &&
        !ai.IsSleeping() && !TameRiding.HoldingPosition(character) &&
        !FreshCreatureSpawns.Waiting(character);
  }

  [HarmonyPrefix]
  [HarmonyPatch(typeof(BaseAI), "FindPath")]
  private static void AskAgain(BaseAI __instance, Vector3 target, bool ___m_lastFindPathResult,
      Vector3 ___m_lastFindPathTarget, ref float ___m_lastFindPathTime) {
    bool eligible = Eligible(__instance);
    if (!eligible) {
      Waiting.Remove(__instance);
    }

    if (eligible && !___m_lastFindPathResult && Time.time - ___m_lastFindPathTime >= 1f &&
        Waiting.TryGetValue(__instance, out object _)) {
      // Moving the last attempt 5 seconds back makes elapsed at least 6 below, so both throttle
      // checks pass even if the target has not moved.
      ___m_lastFindPathTime -= 5f;
    }

    Character character = GameFields.AiCharacter(__instance);
    if (!eligible) {
      // Scope poking to followers.
      if (!character || !character.IsOwner() || !Companions.IsCompanion(character)) {
        return;
      }
    }

    float elapsed = Time.time - ___m_lastFindPathTime;
    // Skips when the last attempt is under a second old, or under five seconds old with the target
    // moved less than a metre.
    if (elapsed < 1f || elapsed < 5f && Vector3.Distance(target, ___m_lastFindPathTarget) < 1f ||
        !Pathfinding.instance || !ZoneSystem.instance) {
      return;
    }

    #region Poke intermediate zones
    float tileSize = Pathfinding.instance.m_tileSize;
    // Example: 150 m horizontally with 64 m tiles gives 3, so points one and two thirds of the way
    // are poked; the endpoints never are, and a target within one tile gives none.
    int tiles = Mathf.CeilToInt(Utils.DistanceXZ(__instance.transform.position, target) / tileSize);
    for (int tile = 1; tile < tiles; ++tile) {
      Vector3 point = Vector3.Lerp(__instance.transform.position, target, tile / (float)tiles);
      Vector2s zone = ZoneSystem.GetZone(point);
      if (ZoneSystem.instance.IsZoneLoaded(zone)) {
        Poke(Pathfinding.instance, point, __instance.m_pathAgentType);
      }
    }
    #endregion
  }

  [HarmonyPostfix]
  [HarmonyPatch(typeof(BaseAI), "FindPath")]
  private static void NoteResult(BaseAI __instance, Vector3 target, float ___m_lastFindPathTime,
      bool __result) {
    // The mark is renewed only when the recorded attempt time equals the current time; other calls
    // keep the existing mark.
    if (___m_lastFindPathTime == Time.time) {
      // Removing first is needed because ConditionalWeakTable.Add throws when the key is already
      // present.
      Waiting.Remove(__instance);
      if (!__result && Eligible(__instance) &&
          (Unbuilt(__instance.transform.position, __instance.m_pathAgentType) ||
          Unbuilt(target, __instance.m_pathAgentType))) {
        Waiting.Add(__instance, Marker);
      }
    }
    bool preserved = !__result && Waiting.TryGetValue(__instance, out object _);
    keepDestination = preserved;
  }

  /// <summary>Reset any stale request a stopped creature never consumed.</summary>
  [HarmonyPrefix]
  [HarmonyPatch(typeof(BaseAI), "MoveTo")]
  private static void BeforeMove() {
    keepDestination = false;
  }

  [HarmonyPostfix]
  [HarmonyPatch(typeof(BaseAI), "MoveTo")]
  private static void AfterMove(BaseAI __instance, Vector3 point, float dist, bool run,
      ref bool __result) {
    // Short-circuiting means WalkStraight, which moves the creature, runs only when MoveTo
    // returned true.
    if (__result && (WalkStraight(__instance, point, dist, run) || keepDestination)) {
      __result = false;
    }
    keepDestination = false;
  }

  private static bool WalkStraight(BaseAI ai, Vector3 point, float dist, bool run) {
    Character character = GameFields.AiCharacter(ai);
    Vector3 position = ai.transform.position;
    if (Utils.DistanceXZ(point, position) < Mathf.Max(dist, 1f) || !Companions.IsCompanion(character) ||
        !Eligible(ai)) {
      return false;
    }

    Vector3 offset = point - position;
    offset.y = 0f;
    offset.Normalize();
    // The probe sits the body radius plus 2 m ahead, e.g. 2.5 m for a 0.5 m radius; the step is
    // refused without solid ground, below water level or on lava.
    Vector3 target = position + offset * (character.GetRadius() + 2f);
    if (!ZoneSystem.instance.GetSolidHeight(target, out float height, 1000) ||
        height < ZoneSystem.instance.m_waterLevel || ZoneSystem.IsLavaPreHeightmap(target)) {
      return false;
    }

    ai.MoveTowards(offset, run);
    return true;
  }

  internal static bool Unbuilt(Vector3 point, Pathfinding.AgentType agent) {
    return !TileBuilt(Pathfinding.instance, TileId(Pathfinding.instance, point, agent));
  }
}
