/*
 * Checks that a plant grown into a pickable crop copies the sapling's creator ID into the grown
 * object's ZDO, while growth into a tree leaves it unset. Grown prefabs are children of an
 * inactive holder, so their components don't start before Plant.Grow instantiates them. Each Grow
 * call builds a fresh sapling with creator 42, reads s_creator with 0 as the default, and destroys
 * both objects.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GrownPlantCreatorTests
    {
        [Fact]
        public void AGrownCropKeepsItsPlantersIdButAGrownTreeDoesNot()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("GrowWorld"), prefabs = new GameObject("GrowPrefabs");
            // Held outside the try so the finally block can destroy a grown object if Grow stops
            // before its own cleanup.
            GameObject grown = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                prefabs.SetActive(false);
                GameObject Prefab(string name)
                {
                    GameObject prefab = new GameObject(name, typeof(ZNetView));
                    prefab.transform.SetParent(prefabs.transform);
                    return prefab;
                }
                GameObject turnip = Prefab("GrowTurnip"), birch = Prefab("GrowBirch");
                turnip.AddComponent<Pickable>();
                birch.AddComponent<TreeBase>();
                long Grow(GameObject into)
                {
                    GameObject sapling = new GameObject("GrowSapling", typeof(ZNetView));
                    sapling.AddComponent<Piece>().SetCreator(42L);
                    Plant plant = sapling.AddComponent<Plant>();
                    plant.m_grownPrefabs = new[] { into };
                    grown = plant.Grow();
                    long creator = grown.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_creator, 0L);
                    Object.Destroy(grown);
                    Object.Destroy(sapling);
                    return creator;
                }
                Assert.Equal(42L, Grow(turnip));
                // The tree reads back 0, the default passed to GetLong, so no creator was written.
                Assert.Equal(0L, Grow(birch));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, prefabs, grown }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
