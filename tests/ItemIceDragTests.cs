using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ItemIceDragTests
    {
        private static BoxCollider Surface(GameObject root, string name, PhysicsMaterial material)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform);
            BoxCollider collider = child.AddComponent<BoxCollider>();
            collider.sharedMaterial = material;
            return collider;
        }

        [Fact]
        public void IceSurfacesInPrefabsLocationsAndRoomsReportTheirContacts()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scenes = ZNetScene.instance;
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            PhysicsMaterial ice = new PhysicsMaterial { name = "SlipperyIce" }, rock = new PhysicsMaterial { name = "Rock" };
            GameObject cave = new GameObject("IceCave"), hall = new GameObject("IceHall");
            foreach (GameObject place in new[] { cave, hall }) place.SetActive(false);
            try
            {
                GameObject shelf = WakingScene.Prefab<ZNetView>(world, "IceShelfPrefab").gameObject;
                BoxCollider top = Surface(shelf, "Top", ice), side = Surface(shelf, "Side", rock);
                scene.m_prefabs.Add(shelf);
                scene.Awake();
                Assert.Equal((true, false), (top.providesContacts, side.providesContacts));
                // A location and a dungeon room mark their icy floors as they wake; plain ground stays.
                BoxCollider caveFloor = Surface(cave, "Floor", ice), hallFloor = Surface(hall, "Floor", ice), hallWall = Surface(hall, "Wall", null);
                cave.AddComponent<Location>();
                hall.AddComponent<Room>();
                foreach (GameObject place in new[] { cave, hall }) place.SetActive(true);
                Assert.Equal((true, true, false), (caveFloor.providesContacts, hallFloor.providesContacts, hallWall.providesContacts));
            }
            finally
            {
                foreach (Object gone in new Object[] { world, cave, hall, ice, rock })
                    Object.Destroy(gone);
                ZNetScene.instance = scenes;
            }
        }
    }
}
