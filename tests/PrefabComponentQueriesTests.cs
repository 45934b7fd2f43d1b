using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PrefabComponentQueriesTests
    {
        [Fact]
        public void LocationsAndDungeonRoomsSpawnOnlyActiveChildObjectsAndRandomSpawnsSeeOnlyActiveViews()
        {
            _ = StartedPlugin.Plugin;
            (ZoneSystem previous, DungeonDB rooms) = (ZoneSystem.instance, DungeonDB.instance);
            GameObject world = new GameObject("QueryWorld"), ruin = new GameObject("Ruin", typeof(ZNetView)), hall = new GameObject("RoomHall", typeof(Room), typeof(ZNetView));
            List<GameObject> spawned = new List<GameObject>();
            try
            {
                ZoneSystem zones = world.AddComponent<ZoneSystem>();
                GameObject Child(GameObject parent, string name, bool active)
                {
                    GameObject child = new GameObject(name, typeof(ZNetView));
                    child.transform.SetParent(parent.transform);
                    child.SetActive(active);
                    return child;
                }
                GameObject camp = Child(ruin, "Camp", true);
                Child(ruin, "Hidden", false);
                Child(camp, "Tent", false);
                // Under the ruin lies a crypt built of one hall, itself a network object, holding a torch and a hidden cobweb.
                DungeonGenerator crypt = new GameObject("Crypt").AddComponent<DungeonGenerator>();
                crypt.transform.SetParent(ruin.transform);
                Child(hall, "RoomTorch", true);
                Child(hall, "RoomCobweb", false);
                world.AddComponent<DungeonDB>().m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(hall), m_theme = Room.Theme.Crypt });
                RandomSpawn chance = camp.AddComponent<RandomSpawn>();
                ZoneSystem.ZoneLocation location = new ZoneSystem.ZoneLocation { m_prefabName = "Ruin", m_prefab = new SoftReference<GameObject>(ruin) };
                zones.SpawnLocation(location, 1, new Vector3(100f, 0f, 0f), Quaternion.identity, ZoneSystem.SpawnMode.Ghost, spawned, false);
                // The location's own root view is no child object to spawn, and the hidden one stays out.
                Assert.Equal(new[] { "Camp(Clone)" }, spawned.Select(created => created.name));
                Assert.Equal(new[] { camp.GetComponent<ZNetView>() }, Traverse.Create(chance).Field<List<ZNetView>>("m_childNetViews").Value);
                // The hall stands in the crypt; of its network objects only the torch went into the world, not the hall again.
                Assert.Equal(new[] { "RoomHall" }, crypt.GetComponentsInChildren<Room>().Select(room => room.name));
                Assert.Equal(new[] { "RoomTorch(Clone)" }, Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(view => view.name).Where(name => name.StartsWith("Room") && name.EndsWith("(Clone)")));
                // A switched-off random spawn finds nothing, not even its own view.
                camp.SetActive(false);
                chance.Prepare();
                Assert.Empty(Traverse.Create(chance).Field<List<ZNetView>>("m_childNetViews").Value);
            }
            finally
            {
                foreach (GameObject created in spawned) Object.Destroy(created);
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name == "RoomTorch(Clone)")) Object.Destroy(view.gameObject);
                foreach (GameObject created in new[] { ruin, hall, world }) Object.Destroy(created);
                (ZoneSystem.instance, DungeonDB.instance) = (previous, rooms);
            }
        }
    }
}
