/*
 * Checks that an expired pathfinding tile is dropped and its navmesh links are removed gradually.
 * PokeArea creates one tile, and ConnectAlongEdge fills that tile's private m_links1 list with
 * 2000 links. Stepping past m_tileTimeout and poking a far point then leaves a single fresh tile
 * while the old links drain over frames.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PathfindingRemovalsTests
    {
        [Fact]
        public void AStaleTilesLinksAreRemovedAFewEachFrameAndAFreshTileStays()
        {
            _ = StartedPlugin.Plugin;
            Pathfinding previous = Pathfinding.instance;
            GameObject world = new GameObject("RemovalsWorld");
            GameObject floor = PathfindingGroundHitsTests.Box("RemovalsFloor", new Vector3(0f, 10f, 0f), new Vector3(20f, 1f, 20f));
            try
            {
                Pathfinding pathfinding = world.AddComponent<Pathfinding>();
                pathfinding.m_layers = 1;
                var settings = (Pathfinding.AgentSettings)Traverse.Create(pathfinding).Field("m_agentSettings").GetValue<IList>()[0];
                IDictionary tiles = Traverse.Create(pathfinding).Field("m_tiles").GetValue<IDictionary>();
                pathfinding.PokeArea(Vector3.zero, Pathfinding.AgentType.Humanoid);
                var edge = Traverse.Create(tiles.Values.Cast<object>().Single()).Field("m_links1").GetValue<List<KeyValuePair<Vector3, NavMeshLinkInstance>>>();
                // Samples 0.004 apart across the 8 m edge from -4 to 4 give 2000 points, each
                // landing on the single floor, so 2000 links.
                pathfinding.ConnectAlongEdge(edge, new Vector3(-4f, 0f, 0f), new Vector3(4f, 0f, 0f), 0.004f, settings);
                var links = edge.Select(link => link.Value).ToList();
                Assert.Equal(2000, links.Count);
                // Past the timeout the tile goes, and its links leave a fortieth at a time.
                Frames.Step(pathfinding.m_tileTimeout + 1f);
                pathfinding.PokeArea(new Vector3(100f, 0f, 0f), Pathfinding.AgentType.Humanoid);
                Assert.Single(tiles);
                int left = links.Count(NavMesh.IsLinkValid);
                // The range 1950 to 1975 allows between 25 and 50 links to have been removed by
                // this point.
                Assert.InRange(left, 1950, 1975);
                Frames.Step();
                // One more frame removes 48 to 50 further links, while the tile for the far point
                // stays the only tile.
                Assert.InRange(links.Count(NavMesh.IsLinkValid), left - 50, left - 48);
                Assert.Single(tiles);
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(floor);
                Pathfinding.instance = previous;
            }
        }
    }
}
