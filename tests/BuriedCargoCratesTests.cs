/*
 * Checks that a cargo crate half sunk into the terrain is lifted just clear when its terrain check
 * runs, and its velocity is cleared. A crate already above the ground and a body with another name
 * stay where they are. Ground height is 10 everywhere here, and the ZDOMan, ZoneSystem and
 * WorldGenerator instances are restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BuriedCargoCratesTests
    {
        [Fact]
        public void AnOwnedCargoCrateSunkIntoTheGroundIsLiftedClear()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZoneSystem zones, WorldGenerator generator) = (ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance);
            GameObject world = new GameObject("CrateWorld");
            // Slots stay null until Check fills them, so finally must skip empty ones.
            GameObject[] bodies = new GameObject[3];
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZoneSystem>();
                WorldGenerator.instance = new WorldGenerator { m_height = 10f };
                // Builds a body with a default unit box collider, gives it downward velocity, runs
                // one terrain check and returns its height.
                float Check(int index, string name, float height)
                {
                    GameObject body = bodies[index] = new GameObject(name);
                    body.transform.position = new Vector3(index * 3f, height, 0f);
                    body.AddComponent<ZNetView>();
                    body.AddComponent<BoxCollider>();
                    Rigidbody rigidbody = body.AddComponent<Rigidbody>();
                    rigidbody.linearVelocity = Vector3.down;
                    body.AddComponent<Floating>().TerrainCheck();
                    return body.transform.position.y;
                }
                // Half sunk, within the game's own tolerance: the crate's bottom is put just above the ground.
                Assert.Equal(10.55f, Check(0, "CargoCrate(Clone)", 9.5f), 4);
                Assert.Equal(Vector3.zero, bodies[0].GetComponent<Rigidbody>().linearVelocity);
                // A crate standing on the ground and a barrel stay where they are.
                Assert.Equal(10.6f, Check(1, "CargoCrate(Clone)", 10.6f), 4);
                Assert.Equal(9.5f, Check(2, "Barrel(Clone)", 9.5f), 4);
            }
            finally
            {
                // Destroyed objects and null slots are both false in Unity, so the check skips
                // anything never built.
                foreach (GameObject gone in new[] { world, bodies[0], bodies[1], bodies[2] })
                    if (gone) Object.Destroy(gone);
                (ZDOMan.instance, ZoneSystem.instance, WorldGenerator.instance) = (objects, zones, generator);
            }
        }
    }
}
