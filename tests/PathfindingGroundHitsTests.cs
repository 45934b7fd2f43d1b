/*
 * Tests the private Pathfinding.FindGround through reflection. Stacked box colliders stand under a
 * point, and the heights it reports are compared with the expected ones. Box is shared with the
 * other pathfinding tests and places a collider by the height of its top face.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PathfindingGroundHitsTests
    {
        internal static GameObject Box(string name, Vector3 top, Vector3 size)
        {
            GameObject box = new GameObject(name);
            // The centre goes half the height below the given top, so the top face lands at top.y.
            // For example, a box topped at 10 with height 1 spans 9.5 to 10.
            box.transform.position = top - new Vector3(0f, size.y / 2f, 0f);
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        [Fact]
        public void GroundUnderAPointIsListedFromTheTopOneAgentHeightApart()
        {
            _ = StartedPlugin.Plugin;
            Pathfinding previous = Pathfinding.instance;
            GameObject world = new GameObject("GroundHitsWorld");
            GameObject[] ground = { Box("GroundHitsFloor", new Vector3(0f, 10f, 0f), new Vector3(20f, 1f, 20f)),
                Box("GroundHitsDeck", new Vector3(0f, 30f, 0f), new Vector3(2f, 1f, 2f)), Box("GroundHitsBeam", new Vector3(0f, 29f, 0f), new Vector3(2f, 1f, 2f)) };
            try
            {
                Pathfinding pathfinding = world.AddComponent<Pathfinding>();
                pathfinding.m_layers = 1;
                object settings = Traverse.Create(pathfinding).Field("m_agentSettings").GetValue<System.Collections.IList>()[0];
                float[] Ground(float x)
                {
                    List<Vector3> hits = new();
                    // FindGround adds the points it finds to hits, and only their heights are
                    // kept, in the order found.
                    AccessTools.Method(typeof(Pathfinding), "FindGround").Invoke(pathfinding, new object[] { new Vector3(x, 0f, 0f), false, hits, settings });
                    return hits.Select(hit => hit.y).ToArray();
                }
                // The beam a metre under the deck is too close to stand between.
                Assert.Equal(new[] { 30f, 10f }, Ground(0f));
                // At x = 5 only the 20-wide floor lies beneath, since the 2-wide deck and beam
                // span x from -1 to 1.
                Assert.Equal(new[] { 10f }, Ground(5f));
            }
            finally
            {
                foreach (GameObject gameObject in ground.Append(world)) Object.Destroy(gameObject);
                Pathfinding.instance = previous;
            }
        }
    }
}
