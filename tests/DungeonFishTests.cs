/*
 * Checks the mark DungeonFish keeps under OriginKey in a fish's data. A fish created above 3000
 * gets 1 and a saved spawn point, a fish at the surface gets none, and onDrop sets 2 when the
 * local peer owns the fish. The fish prefab sits under an inactive holder, so its clones start
 * inactive and wake at their final positions.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DungeonFishTests
    {
        [Fact]
        public void FishBornInADungeonAndFishDroppedByItsOwnerAreMarked()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject prefabs = new GameObject("DungeonFishPrefabs");
            prefabs.SetActive(false);
            GameObject deep = null, shore = null;
            try
            {
                new ZDOMan(64);
                GameObject fish = WakingScene.Prefab<ZNetView>(prefabs, "Fish1").gameObject;
                fish.AddComponent<Fish>();
                deep = Object.Instantiate(fish, new Vector3(10f, 5000f, 0f), Quaternion.identity);
                shore = Object.Instantiate(fish, new Vector3(10f, 30f, 0f), Quaternion.identity);
                // Activating each clone wakes it where it already stands, so the origin check sees
                // a height of 5000 or 30.
                foreach (GameObject created in new[] { deep, shore }) created.SetActive(true);
                ZDO deepData = deep.GetComponent<ZNetView>().GetZDO(), shoreData = shore.GetComponent<ZNetView>().GetZDO();
                // Born above 3000, in a dungeon: natural, with its spawn point; born in the world: no mark.
                Assert.Equal((1, new Vector3(10f, 5000f, 0f)), (deepData.GetInt(DungeonFish.OriginKey), deepData.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero)));
                Assert.Equal(0, shoreData.GetInt(DungeonFish.OriginKey));
                // Dropped by the peer that owns it; another peer's fish is not marked.
                deep.GetComponent<Fish>().onDrop(null);
                // Giving shore another owner id makes its drop a foreign one, so its mark stays 0.
                shoreData.SetOwner(4711L);
                shore.GetComponent<Fish>().onDrop(null);
                Assert.Equal((2, 0), (deepData.GetInt(DungeonFish.OriginKey), shoreData.GetInt(DungeonFish.OriginKey)));
            }
            finally
            {
                foreach (GameObject gone in new[] { prefabs, deep, shore })
                    if (gone) Object.Destroy(gone);
                ZDOMan.instance = objects;
            }
        }
    }
}
