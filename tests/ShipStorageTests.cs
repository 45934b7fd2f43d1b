/*
 * Checks the hold sizes given to ship containers. A Karve gets 3 by 4, the Ashlands ship gets 10
 * by 5, a Raft keeps 3 by 2, and a container with no ship parent keeps its default height of 2.
 * Every hold is a child object carrying its own ZNetView and Container. Each ship gets its Ship
 * component before any hold is created under it.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShipStorageTests
    {
        // A ship prefab with its hold as a child, as the game spawns it.
        private static Container Hold(GameObject ship)
        {
            // The hold sits under the ship's transform, so any lookup from the container towards
            // its parent finds the Ship.
            GameObject hold = new GameObject("Storage");
            hold.transform.SetParent(ship.transform);
            hold.AddComponent<ZNetView>();
            return hold.AddComponent<Container>();
        }

        [Fact]
        public void KarveAndLongshipHoldsGetFourRowsAndTheAshlandsShipTenByFive()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject karve = new GameObject("Karve(Clone)"), drakkar = new GameObject("VikingShip_Ashlands"), raft = new GameObject("Raft"), chest = new GameObject("Chest");
            try
            {
                // Replaces ZDOMan.instance with a fresh one for the network views made below; the
                // saved instance is put back in finally.
                new ZDOMan(64);
                foreach (GameObject ship in new[] { karve, drakkar, raft })
                    ship.AddComponent<Ship>();
                // Each call makes a new hold, so the width and the height in every assertion come
                // from two separate containers under the same ship.
                Container Size(GameObject ship) => Hold(ship);
                // The ship's name carries the "(Clone)" suffix, yet it must still get the four-row
                // size.
                Assert.Equal((3, 4), (Size(karve).m_width, Size(karve).m_height));
                Assert.Equal((10, 5), (Size(drakkar).m_width, Size(drakkar).m_height));
                Assert.Equal((3, 2), (Size(raft).m_width, Size(raft).m_height));
                chest.AddComponent<ZNetView>();
                Assert.Equal(2, chest.AddComponent<Container>().m_height);
                // Reads the first hold made under the Karve; the inventory itself must report four
                // rows, not just the container's field.
                Assert.Equal(4, karve.GetComponentInChildren<Container>().GetInventory().GetHeight());
            }
            finally
            {
                foreach (GameObject gone in new[] { karve, drakkar, raft, chest })
                    Object.Destroy(gone);
                ZDOMan.instance = objects;
            }
        }
    }
}
