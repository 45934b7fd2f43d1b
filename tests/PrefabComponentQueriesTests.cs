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
        public void LocationsSpawnOnlyActiveChildObjectsAndRandomSpawnsSeeOnlyActiveViews()
        {
            _ = StartedPlugin.Plugin;
            ZoneSystem previous = ZoneSystem.instance;
            GameObject world = new GameObject("QueryWorld"), ruin = new GameObject("Ruin", typeof(ZNetView));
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
                RandomSpawn chance = camp.AddComponent<RandomSpawn>();
                ZoneSystem.ZoneLocation location = new ZoneSystem.ZoneLocation { m_prefabName = "Ruin", m_prefab = new SoftReference<GameObject>(ruin) };
                zones.SpawnLocation(location, 1, new Vector3(100f, 0f, 0f), Quaternion.identity, ZoneSystem.SpawnMode.Ghost, spawned, false);
                // The location's own root view is no child object to spawn, and the hidden one stays out.
                Assert.Equal(new[] { "Camp(Clone)" }, spawned.Select(created => created.name));
                Assert.Equal(new[] { camp.GetComponent<ZNetView>() }, Traverse.Create(chance).Field<List<ZNetView>>("m_childNetViews").Value);
                // A switched-off random spawn finds nothing, not even its own view.
                camp.SetActive(false);
                chance.Prepare();
                Assert.Empty(Traverse.Create(chance).Field<List<ZNetView>>("m_childNetViews").Value);
            }
            finally
            {
                foreach (GameObject created in spawned) Object.Destroy(created);
                Object.Destroy(ruin);
                Object.Destroy(world);
                ZoneSystem.instance = previous;
            }
        }
    }
}
