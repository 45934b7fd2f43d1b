/*
 * Speeds up ground checks for navigation and keeps edge links stable. Find casts one ray down
 * through a point, sorts the hits from top to bottom, and keeps surfaces at least an agent height
 * apart. The FindGround prefix calls Find directly. The edge-link prefix calls it at each sample
 * along an edge and reuses links whose points are unchanged. Both prefixes use the game's
 * temporary hit array and skip the original method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.FindGround))]
internal static class PathfindingGroundHits {
  static readonly Type Settings = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
  internal static readonly AccessTools.FieldRef<object, NavMeshBuildSettings> Build =
    AccessTools.FieldRefAccess<NavMeshBuildSettings>(Settings, "m_build");
  internal static readonly AccessTools.FieldRef<object, bool> CanSwim =
    AccessTools.FieldRefAccess<bool>(Settings, "m_canSwim");
  static readonly AccessTools.FieldRef<object, float> SwimDepth =
    AccessTools.FieldRefAccess<float>(Settings, "m_swimDepth");

  static bool Prefix(
      Pathfinding __instance, Vector3 p, bool testWater, List<Vector3> hits,
      object settings, RaycastHit[] ___tempHitArray) {
    Find(__instance, p, testWater, hits, settings, ___tempHitArray);
    return false;
  }

  internal static void Find(Pathfinding pathfinding, Vector3 point, bool testWater,
      List<Vector3> hits, object settings, RaycastHit[] buffer) {
    point.y = 6000f;
    var water = pathfinding.m_waterLayers.value;
    // The ray starts at y 6000 and reaches down to y -4000. Water layers are included only when
    // testWater is set, and hits beyond the buffer's length are dropped.
    var count = Physics.RaycastNonAlloc(point, Vector3.down, buffer, 10000f,
      testWater ? pathfinding.m_layers.value | water : pathfinding.m_layers.value);
    // RaycastNonAlloc returns hits in no set order. An insertion sort puts the nearest hit, which
    // is the highest, first, and breaks ties by collider id so the order is repeatable.
    for (var i = 1; i < count; i++) {
      var hit = buffer[i];
      var hole = i - 1;
      for (; hole >= 0 && Above(hit, buffer[hole]); hole--) buffer[hole + 1] = buffer[hole];
      buffer[hole + 1] = hit;
    }
    var agentHeight = Build(settings).agentHeight;
    var previousHeight = point.y;
    for (var i = 0; i < count; i++) {
      var hit = buffer[i].point;
      // Example: with agent height 2 and hits at y 30, 29 and 10, the hits at 30 and 10 are kept.
      // The gap is measured from the height before the swim depth is subtracted.
      if (Mathf.Abs(hit.y - previousHeight) < agentHeight) continue;
      previousHeight = hit.y;
      if (((1 << buffer[i].collider.gameObject.layer) & water) != 0) hit.y -= SwimDepth(settings);
      hits.Add(hit);
    }
  }

  static bool Above(RaycastHit hit, RaycastHit other) =>
    hit.distance < other.distance || (hit.distance == other.distance && hit.colliderInstanceID < other.colliderInstanceID);
}

[HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.ConnectAlongEdge))]
internal static class PathfindingEdgeLinks {
  static readonly List<Vector3> Points = new();
  static readonly Dictionary<Vector3, NavMeshLinkInstance> Previous = new();
  static readonly List<KeyValuePair<Vector3, NavMeshLinkInstance>> Current = new();

  static bool Prefix(Pathfinding __instance, List<KeyValuePair<Vector3, NavMeshLinkInstance>> links,
      Vector3 p0, Vector3 p1, float step, object settings, RaycastHit[] ___tempHitArray,
      System.Collections.Generic.Queue<NavMeshLinkInstance> ___m_linkRemoveQueue) {
    var direction = (p1 - p0).normalized;
    var side = Vector3.Cross(Vector3.up, direction);
    var length = Vector3.Distance(p0, p1);
    var swim = PathfindingGroundHits.CanSwim(settings);
    Points.Clear();
    // Samples start half a step in: an edge of length 5 with step 2 is sampled at 1, 3 and 5.
    for (var distance = step / 2f; distance <= length; distance += step)
      PathfindingGroundHits.Find(__instance, p0 + direction * distance, swim, Points, settings, ___tempHitArray);
    // Unity's Vector3 != allows a tiny tolerance, while the dictionary below matches exact values.
    if (Unchanged(links)) return false;
    Previous.Clear();
    foreach (var link in links) {
      // The map keeps one link per point, so a duplicate key's extra link is queued for removal.
      if (Previous.ContainsKey(link.Key)) ___m_linkRemoveQueue.Enqueue(link.Value);
      else Previous.Add(link.Key, link.Value);
    }
    var agent = PathfindingGroundHits.Build(settings).agentTypeID;
    Current.Clear();
    foreach (var point in Points) {
      if (Previous.TryGetValue(point, out var existing)) {
        Previous.Remove(point);
        Current.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(point, existing));
        continue;
      }
      // Each new link is 0.2 units long, crosses the edge horizontally and is a step wide. It is
      // kept only if NavMesh accepts it.
      var link = NavMesh.AddLink(new NavMeshLinkData {
        startPosition = point - side * 0.1f, endPosition = point + side * 0.1f,
        width = step, costModifier = __instance.m_linkCost, bidirectional = true,
        agentTypeID = agent, area = 2
      });
      if (NavMesh.IsLinkValid(link)) Current.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(point, link));
    }
    // Links whose points were not found again are queued for removal.
    foreach (var leftover in Previous.Values)
      ___m_linkRemoveQueue.Enqueue(leftover);
    links.Clear();
    links.AddRange(Current);
    return false;
  }

  static bool Unchanged(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links) {
    if (links.Count != Points.Count) return false;
    for (var i = 0; i < Points.Count; i++) if (Points[i] != links[i].Key) return false;
    return true;
  }
}
