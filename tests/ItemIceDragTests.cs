/*
 * Checks that colliders using a physics material named SlipperyIce get providesContacts turned on,
 * and that items sliding on them are slowed. Contacts are checked on a prefab's child colliders
 * registered before ZNetScene.Awake, and on the floors of a Location and a Room when their
 * inactive objects are activated; a rock collider or one with no material stays off. Two dropped
 * stones then slide at 2 along x, one on the icy hall floor and one on the wall moved to x 10.
 * After one frame, only the iced stone has slowed, to 1.98.
 */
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
        public void IceSurfacesInPrefabsLocationsAndRoomsReportTheirContactsAndBrakeItemsSlidingOnThem()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scenes, ZNet net, ZDOMan objects) = (ZNetScene.instance, ZNet.instance, ZDOMan.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            PhysicsMaterial ice = new PhysicsMaterial { name = "SlipperyIce" }, rock = new PhysicsMaterial { name = "Rock" };
            GameObject cave = new GameObject("IceCave"), hall = new GameObject("IceHall"), host = null, onIce = null, onRock = null;
            // The objects are kept inactive so that Unity defers the Awake of Location and Room
            // until SetActive(true), after the floors exist.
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
                // An item dropped sliding on the icy floor is braked in the next physics step; one on plain ground keeps its speed.
                new ZDOMan(64);
                host = new GameObject("IceHost", typeof(ZNet));
                ItemDrop stone = WakingScene.Prefab<ItemDrop>(world, "IceStone");
                (stone.m_itemData.m_dropPrefab, hallWall.transform.position) = (stone.gameObject, new Vector3(10f, 0f, 0f));
                foreach (System.Type part in new[] { typeof(ZNetView), typeof(Rigidbody), typeof(SphereCollider) }) stone.gameObject.AddComponent(part);
                Rigidbody Slide(float x)
                {
                    Rigidbody body = ItemDrop.DropItem(stone.m_itemData, 1, new Vector3(x, 0.95f, 0f), Quaternion.identity).GetComponent<Rigidbody>();
                    body.linearVelocity = new Vector3(2f, 0f, 0f);
                    return body;
                }
                (Rigidbody iced, Rigidbody rocky) = (Slide(0f), Slide(10f));
                (onIce, onRock) = (iced.gameObject, rocky.gameObject);
                Frames.Step();
                // The speed is rounded to three decimals before comparing; 1.98 is a one per cent
                // cut from 2 in a single step.
                Assert.Equal((1.98f, 2f), (Mathf.Round(iced.linearVelocity.x * 1000f) / 1000f, rocky.linearVelocity.x));
            }
            finally
            {
                foreach (Object gone in new Object[] { world, cave, hall, host, onIce, onRock, ice, rock })
                    if (gone) Object.Destroy(gone);
                (ZNetScene.instance, ZNet.instance, ZDOMan.instance) = (scenes, net, objects);
            }
        }
    }
}
