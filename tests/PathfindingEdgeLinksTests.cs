/*
 * Exercises Pathfinding.ConnectAlongEdge on a hand-built world: a wide floor, a small deck above
 * one side, and a one-layer Pathfinding whose first agent settings and private removal queue are
 * read through Harmony's Traverse. The same link list is passed in three times. Unchanged links
 * are kept as they are with nothing queued for removal, and once the deck is destroyed only its
 * link is queued.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PathfindingEdgeLinksTests
    {
        [Fact]
        public void EdgeLinksOnUnchangedGroundAreKeptAndOnlyVanishedOnesAreRemoved()
        {
            _ = StartedPlugin.Plugin;
            Pathfinding previous = Pathfinding.instance;
            GameObject world = new GameObject("EdgeLinksWorld");
            // The floor top is at y = 10 and the deck top at y = 30. The deck spans x from -1.5 to
            // -0.5, so only the sample at -1 hits it.
            GameObject floor = PathfindingGroundHitsTests.Box("EdgeLinksFloor", new Vector3(0f, 10f, 0f), new Vector3(20f, 1f, 20f));
            GameObject deck = PathfindingGroundHitsTests.Box("EdgeLinksDeck", new Vector3(-1f, 30f, 0f), new Vector3(1f, 1f, 1f));
            try
            {
                Pathfinding pathfinding = world.AddComponent<Pathfinding>();
                pathfinding.m_layers = 1;
                var settings = (Pathfinding.AgentSettings)Traverse.Create(pathfinding).Field("m_agentSettings").GetValue<System.Collections.IList>()[0];
                var removals = Traverse.Create(pathfinding).Field("m_linkRemoveQueue").GetValue<Queue<NavMeshLinkInstance>>();
                List<KeyValuePair<Vector3, NavMeshLinkInstance>> links = new();
                void Connect() => pathfinding.ConnectAlongEdge(links, new Vector3(-4f, 0f, 0f), new Vector3(4f, 0f, 0f), 2f, settings);
                // Samples at -3, -1, 1 and 3 find the floor, and the deck over -1.
                Connect();
                Assert.Equal(5, links.Count);
                Assert.All(links, link => Assert.True(NavMesh.IsLinkValid(link.Value)));
                var first = links.ToList();
                Connect();
                // Equal compares each key and link instance, so the second pass must leave the
                // very same instances in place, not recreated ones.
                Assert.Equal(first, links);
                Assert.Empty(removals);
                // With the deck gone its link alone is removed.
                Object.Destroy(deck);
                Connect();
                Assert.Equal(4, links.Count);
                // The deck link's key lies at height 30, so keeping keys below 20 leaves exactly
                // the four floor links in their original order.
                Assert.Equal(first.Where(link => link.Key.y < 20f), links);
                Assert.Single(removals);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, floor, deck }) if (gameObject) Object.Destroy(gameObject);
                Pathfinding.instance = previous;
            }
        }
    }
}
