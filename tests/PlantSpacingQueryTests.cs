/*
 * Checks that Plant.HaveGrowSpace still notices a second plant half a unit away after forty small
 * colliders are piled at the sapling's base. This shows the nearby debris does not hide the
 * neighbour from the spacing check. Every created object is kept in one list and destroyed
 * afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PlantSpacingQueryTests
    {
        [Fact]
        public void APlantBesideMuchDebrisStillSeesTheNeighbourCrowdingIt()
        {
            _ = StartedPlugin.Plugin;
            List<GameObject> made = new List<GameObject>();
            GameObject Place(string name, Vector3 position)
            {
                GameObject thing = new GameObject(name);
                thing.transform.position = position;
                // Each object gets a small sphere collider, so stones, sapling and neighbour can
                // all be found by a physics query.
                thing.AddComponent<SphereCollider>().radius = 0.05f;
                made.Add(thing);
                return thing;
            }
            try
            {
                Plant sapling = Place("Sapling", new Vector3(10f, 0f, 0f)).AddComponent<Plant>();
                // Forty stones at the sapling's foot, and only then another plant within its grow radius.
                for (int stone = 0; stone < 40; stone++)
                    Place("SpacingStone", new Vector3(10f, -0.5f, 0f));
                // With only stones nearby the sapling still has room, so stones alone don't count
                // as crowding.
                Assert.True(sapling.HaveGrowSpace());
                // The neighbour is added last, 0.5 along x from the sapling, after the forty
                // stones.
                Place("Neighbour", new Vector3(10.5f, 0f, 0f)).AddComponent<Plant>();
                Assert.False(sapling.HaveGrowSpace());
            }
            finally
            {
                foreach (GameObject gone in made)
                    Object.Destroy(gone);
            }
        }
    }
}
