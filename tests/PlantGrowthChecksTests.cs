/*
 * Drives two saplings by hand through Plant.SUpdate, each with a ten-second grow time, and counts
 * CheckCrop clones to see when each one grows. One sapling was planted 20 seconds ago and the
 * other 1 second ago. The first update checks at once; after that the young sapling grows only
 * when its next check comes due, even after it is old enough. The singletons are restored, and the
 * crops, saplings and template are destroyed.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class PlantGrowthChecksTests
    {
        [Fact]
        public void APlantChecksItsGrowthOnItsFirstUpdateAndAgainWhenTheNextCheckIsDue()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("CheckWorld"), prefabs = new GameObject("CheckPrefabs");
            try
            {
                new ZDOMan(64);
                ZNet znet = world.AddComponent<ZNet>();
                // Net time 1000 is the reference that the planting offsets are subtracted from.
                znet.SetNetTime(1000.0);
                world.AddComponent<ZNetScene>();
                // The crop template sits under this inactive root, so it stays inactive.
                prefabs.SetActive(false);
                GameObject crop = new GameObject("CheckCrop", typeof(ZNetView));
                crop.transform.SetParent(prefabs.transform);
                Plant Sapling(float x, double plantedAgo)
                {
                    GameObject sapling = new GameObject("CheckSapling", typeof(ZNetView));
                    sapling.transform.SetParent(world.transform);
                    sapling.transform.position = new Vector3(x, 0f, 0f);
                    // The plant time is written to the ZDO before Plant is added, so the plant has
                    // it from the start.
                    sapling.GetComponent<ZNetView>().GetZDO().Set("plantTime", znet.GetTime().Ticks - TimeSpan.FromSeconds(plantedAgo).Ticks);
                    Plant plant = sapling.AddComponent<Plant>();
                    (plant.m_grownPrefabs, plant.m_growTime) = (new[] { crop }, 10f);
                    return plant;
                }
                Plant ripe = Sapling(0f, 20.0), young = Sapling(50f, 1.0);
                Frames.Step();
                int Crops() => Array.FindAll(Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None), view => view.name == "CheckCrop(Clone)").Length;

                // The first update checks at once: the ripe sapling grows, the young one stays.
                ripe.SUpdate(0f);
                // Planted 1 second ago against a 10-second grow time, the young sapling does not
                // grow yet.
                young.SUpdate(0f);
                Assert.Equal(1, Crops());
                // Once the young one has grown long enough, it grows only when its next check, ten seconds on, is due.
                znet.SetNetTime(1020.0);
                // At 1020 the young sapling is 21 seconds old, past its grow time, but 5 seconds
                // on is not yet the next check.
                young.SUpdate(5f);
                Assert.Equal(1, Crops());
                // With 10 passed, the check ten seconds after the first is due, and the second
                // crop appears.
                young.SUpdate(10f);
                Assert.Equal(2, Crops());
            }
            finally
            {
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) if (view.name == "CheckCrop(Clone)") Object.Destroy(view.gameObject);
                Object.Destroy(world);
                Object.Destroy(prefabs);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
