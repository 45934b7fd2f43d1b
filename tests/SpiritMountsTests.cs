using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritMountsTests
    {
        private static Tameable Animal(GameObject prefabs, string name, string bone)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform);
            if (bone != null) new GameObject(bone).transform.SetParent(prefab.transform);
            return prefab.AddComponent<Tameable>();
        }

        private static (bool Saddled, bool Bare, string Seat) Prepare(bool mooseSaddle)
        {
            (ZNetScene scene, ZDOMan objects) = (ZNetScene.instance, ZDOMan.instance);
            GameObject prefabs = new GameObject("SpiritMountPrefabs"), world = new GameObject("SpiritMountWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                ZNetScene prefabList = world.AddComponent<ZNetScene>();
                Tameable moose = Animal(prefabs, "Moose_spiritcaller", null);
                GameObject saddle = new GameObject("MooseSaddle");
                saddle.transform.SetParent(moose.transform);
                if (mooseSaddle) moose.m_saddle = saddle.AddComponent<Sadle>();
                moose.m_saddleItem = new GameObject("SaddleItem").AddComponent<ItemDrop>();
                moose.m_saddleItem.transform.SetParent(prefabs.transform);
                Tameable wolf = Animal(prefabs, "Wolf_spiritcaller", "Spine1");
                Tameable bear = Animal(prefabs, "Bjorn_spiritcaller", "Spine_02");
                prefabList.m_prefabs.AddRange(new[] { moose.gameObject, wolf.gameObject, bear.gameObject });
                world.SetActive(true);
                return (wolf.HaveSaddle(), wolf.m_saddle && !wolf.m_saddleItem, wolf.m_saddle ? wolf.m_saddle.m_attachPoint.parent.name : null);
            }
            finally
            {
                Object.Destroy(prefabs);
                Object.Destroy(world);
                (ZNetScene.instance, ZDOMan.instance) = (scene, objects);
            }
        }

        [Fact]
        public void SpiritCallerWolvesGetARideableSaddleSeatedOnTheirSpine()
        {
            _ = StartedPlugin.Plugin;
            try
            {
                Assert.Equal((true, true, "Spine1"), Prepare(true));
                // Without the moose's saddle to copy, no spirit gets one and the feature says why.
                Assert.Equal((false, false, null), Prepare(false));
                Assert.Contains("the Spirit Moose lost its saddle", DisabledFeatures.Summary);
            }
            finally
            {
                DisabledFeatures.Set("Riding Spirit Caller animals", null);
            }
        }
    }
}
