/*
 * Replaces the game's tile timeout and queued-destruction steps so that navigation-mesh cleanup is
 * spread over many small per-frame slices. TimeoutTiles now expires at most one stale tile per
 * call. It moves that tile's links and mesh instance onto the game's removal queues and records
 * its mesh data in Expired, tagged with the link total that must be removed first. RemoveQueued
 * then removes a time-bounded batch of links and at most one mesh per call. It destroys the
 * recorded data only once removedLinks has reached the tag. This relies on removedLinks only
 * growing and on Expired entries being queued in the same order as their meshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Pathfinding))]
internal static class PathfindingRemovals
{
    /// <summary>
    /// The tile type is private to Pathfinding, so its fields are read through field references
    /// typed on object.
    /// </summary>
    private static readonly Type Tile = AccessTools.Inner(typeof(Pathfinding),
        "NavMeshTile");
    private static readonly AccessTools.FieldRef<object, float> PokeTime =
        AccessTools.FieldRefAccess<float>(Tile, "m_pokeTime");
    private static readonly AccessTools.FieldRef<object, NavMeshData> Data =
        AccessTools.FieldRefAccess<NavMeshData>(Tile, "m_data");
    private static readonly AccessTools.FieldRef<object,
            NavMeshDataInstance> Mesh =
        AccessTools.FieldRefAccess<NavMeshDataInstance>(Tile, "m_instance");
    private static readonly AccessTools.FieldRef<object, List<KeyValuePair<Vector3,
            NavMeshLinkInstance>>> EastLinks =
        AccessTools.FieldRefAccess<List<KeyValuePair<Vector3,
            NavMeshLinkInstance>>>(Tile, "m_links1");
    private static readonly AccessTools.FieldRef<object, List<KeyValuePair<Vector3,
            NavMeshLinkInstance>>> NorthLinks =
        AccessTools.FieldRefAccess<List<KeyValuePair<Vector3,
            NavMeshLinkInstance>>>(Tile, "m_links2");
    /// <summary>
    /// Expire is generic over the private tile type so it can cast the tiles dictionary, and
    /// binding it to Tile once here avoids reflection on each call.
    /// </summary>
    private static readonly Action<Pathfinding, object, object,
            Queue<NavMeshLinkInstance>, Queue<NavMeshDataInstance>> ExpireOne =
        (Action<Pathfinding, object, object, Queue<NavMeshLinkInstance>,
            Queue<NavMeshDataInstance>>)Delegate.CreateDelegate(
            typeof(Action<Pathfinding, object, object, Queue<NavMeshLinkInstance>,
                Queue<NavMeshDataInstance>>), AccessTools.Method(
                typeof(PathfindingRemovals), nameof(Expire))
            .MakeGenericMethod(Tile));
    /// <summary>
    /// Each entry pairs mesh data with the removedLinks value that must be reached before that data
    /// may be destroyed.
    /// </summary>
    private static readonly Queue<KeyValuePair<long, NavMeshData>> Expired = new();
    /// <summary>
    /// Running total of links removed by RemoveQueued; it is only ever increased.
    /// </summary>
    private static long removedLinks;

    [HarmonyPrefix, HarmonyPatch("TimeoutTiles")]
    private static bool TimeoutTiles(Pathfinding __instance, object ___m_tiles,
        object ___m_buildTile,
        Queue<NavMeshLinkInstance> ___m_linkRemoveQueue,
        Queue<NavMeshDataInstance> ___m_tileRemoveQueue)
    {
        ExpireOne(__instance, ___m_tiles, ___m_buildTile, ___m_linkRemoveQueue,
            ___m_tileRemoveQueue);
        // Returning false skips the game's own TimeoutTiles.
        return false;
    }

    private static void Expire<T>(Pathfinding pathfinding, object tiles,
        object building, Queue<NavMeshLinkInstance> links,
        Queue<NavMeshDataInstance> meshes) where T : class
    {
        var now = Time.time;
        foreach (var pair in (Dictionary<Vector3Int, T>)tiles)
        {
            var old = pair.Value;
            // A tile is kept while it was poked within m_tileTimeout seconds, or while it is the
            // tile currently being built.
            if (now - PokeTime(old) <= pathfinding.m_tileTimeout || old == building)
            {
                continue;
            }

            foreach (var section in new[]
                     {
                         EastLinks(old),
                         NorthLinks(old)
                     })
            {
                foreach (var link in section)
                {
                    links.Enqueue(link.Value);
                }

                // The lists are emptied after their handles are queued, so the tile keeps no link
                // handles of its own.
                section.Clear();
            }

            if (Mesh(old).valid)
            {
                meshes.Enqueue(Mesh(old));
                // Tag example: if 120 links were already removed and 30 are queued including this
                // tile's, the data waits until removedLinks reaches 150.
                Expired.Enqueue(new KeyValuePair<long, NavMeshData>(
                    removedLinks + links.Count, Data(old)));
            }
            else if (Data(old) != null)
            {
                // A mesh with no live instance has nothing to remove from NavMesh, so its data is
                // destroyed at once.
                UnityEngine.Object.Destroy(Data(old));
            }

            ((Dictionary<Vector3Int, T>)tiles).Remove(pair.Key);
            // Removing an entry invalidates the enumerator, and the break also limits each call to
            // one expired tile.
            break;
        }
    }

    [HarmonyPrefix, HarmonyPatch("DestroyQueuedNavmeshData")]
    private static bool RemoveQueued(Queue<NavMeshLinkInstance> ___m_linkRemoveQueue,
        Queue<NavMeshDataInstance> ___m_tileRemoveQueue)
    {
        var links = ___m_linkRemoveQueue;
        if (links.Count > 0)
        {
            var start = Stopwatch.GetTimestamp();
            var milliseconds = Stopwatch.Frequency / 1000;
            // At least a fortieth of the queue is removed, and beyond that up to 25 links while
            // under one millisecond has passed. For example, 2000 queued gives a goal of 50, so 50
            // are removed whatever the time; 400 queued gives a goal of 10, then up to 25 if time
            // allows.
            var goal = links.Count / 40;
            var removed = 0;
            for (; links.Count > 0 && (removed < goal ||
                                       removed < 25 && Stopwatch
                                           .GetTimestamp() - start <
                                       milliseconds);
                 removed++)
            {
                NavMesh.RemoveLink(links.Dequeue());
            }

            removedLinks += removed;
        }

        var meshes = ___m_tileRemoveQueue;
        // An Expired entry is dequeued with a mesh only while meshes holds no more entries than
        // Expired; otherwise the front mesh is removed on its own.
        var reclaim = meshes.Count <= Expired.Count;
        // A mesh whose links are still queued is held back for a later call.
        if (meshes.Count == 0 || reclaim && Expired.Peek().Key > removedLinks)
        {
            return false;
        }

        // At most one mesh is removed per call.
        NavMesh.RemoveNavMeshData(meshes.Dequeue());
        if (reclaim && Expired.Dequeue().Value is var stale && stale != null)
        {
            UnityEngine.Object.Destroy(stale);
        }

        return false;
    }
}
