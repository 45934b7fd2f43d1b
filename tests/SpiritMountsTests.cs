/*
 * Checks that spirit-caller wolves get a working saddle copied from the spirit moose, seated on
 * their Spine1 bone. Without a moose saddle, no spirit gets one and DisabledFeatures reports the
 * cause. Prepare builds the prefabs under inactive parents, registers them in a ZNetScene, wakes
 * the world and instantiates a wolf. It then reports what the wolf prefab and its copy carry,
 * restores ZNetScene.instance and ZDOMan.instance, and destroys what it made.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritMountsTests
    {
        /// <summary>
        /// Adds an animal prefab under the given parent, with a child bone of the given name when
        /// one is passed, and returns its Tameable.
        /// </summary>
        private static Tameable Animal(GameObject prefabs, string name, string bone)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform);
            if (bone != null) new GameObject(bone).transform.SetParent(prefab.transform);
            return prefab.AddComponent<Tameable>();
        }

        private static (bool Saddled, bool Bare, string Seat, bool Live) Prepare(bool mooseSaddle)
        {
            (ZNetScene scene, ZDOMan objects) = (ZNetScene.instance, ZDOMan.instance);
            GameObject prefabs = new GameObject("SpiritMountPrefabs"), world = new GameObject("SpiritMountWorld");
            // Both roots start inactive, so the prefabs' components do not wake on creation and
            // the ZNetScene only wakes once the prefab list is filled.
            prefabs.SetActive(false);
            world.SetActive(false);
            Tameable spawned = null;
            try
            {
                new ZDOMan(64);
                ZNetScene prefabList = world.AddComponent<ZNetScene>();
                Tameable moose = Animal(prefabs, "Moose_spiritcaller", null);
                GameObject saddle = new GameObject("MooseSaddle");
                saddle.transform.SetParent(moose.transform);
                // With mooseSaddle false the moose keeps the saddle object but has no Sadle
                // component, which is the case the second call tests.
                if (mooseSaddle) moose.m_saddle = saddle.AddComponent<Sadle>();
                moose.m_saddleItem = new GameObject("SaddleItem").AddComponent<ItemDrop>();
                moose.m_saddleItem.transform.SetParent(prefabs.transform);
                Tameable wolf = Animal(prefabs, "Wolf_spiritcaller", "Spine1");
                Tameable bear = Animal(prefabs, "Bjorn_spiritcaller", "Spine_02");
                prefabList.m_prefabs.AddRange(new[] { moose.gameObject, wolf.gameObject, bear.gameObject });
                // Switching the world on starts the ZNetScene with the moose, wolf and bear
                // already in m_prefabs.
                world.SetActive(true);
                // A wolf spawned from the prepared prefab carries a saddle that wakes with it.
                spawned = Object.Instantiate(wolf);
                // Saddled comes from HaveSaddle and Bare means a saddle with no saddle item. Seat
                // is the name of the bone the attach point hangs from, and Live means the copy's
                // saddle is active and enabled.
                return (wolf.HaveSaddle(), wolf.m_saddle && !wolf.m_saddleItem, wolf.m_saddle ? wolf.m_saddle.m_attachPoint.parent.name : null, spawned.m_saddle && spawned.m_saddle.isActiveAndEnabled);
            }
            finally
            {
                if (spawned) Object.Destroy(spawned.gameObject);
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
                Assert.Equal((true, true, "Spine1", true), Prepare(true));
                // Without the moose's saddle to copy, no spirit gets one and the feature says why.
                Assert.Equal((false, false, null, false), Prepare(false));
                Assert.Contains("the Spirit Moose lost its saddle", DisabledFeatures.Summary);
            }
            finally
            {
                // Clears the entry the second Prepare call leaves behind, so later tests do not
                // see the feature as disabled.
                DisabledFeatures.Set("Riding Spirit Caller animals", null);
            }
        }
    }
}
