/*
 * Checks that waking a scene holding the crystal wall prefab leaves that prefab's WearNTear
 * unburnable. It also checks that waking a scene whose crystal wall has no WearNTear throws an
 * InvalidOperationException with a fixed message. Both scenes come from WakingScene, and the
 * previous ZNetScene instance is restored at the end.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class CrystalWallFireproofTests
    {
        [Fact]
        public void CrystalWallPrefabStopsBurningAndAWallWithoutBuildingPartIsReported()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene previous = ZNetScene.instance;
            (ZNetScene scene, GameObject world) = WakingScene.Build("piece_bathtub", "crystal_wall_1x1");
            (ZNetScene broken, GameObject brokenWorld) = WakingScene.Build("piece_bathtub");
            // A bare object with the wall's prefab name is parented under the broken world, so it
            // is destroyed along with it.
            GameObject wall = new GameObject("crystal_wall_1x1");
            wall.transform.SetParent(brokenWorld.transform);
            broken.m_prefabs.Add(wall);
            try
            {
                scene.Awake();
                Assert.False(scene.GetPrefab("crystal_wall_1x1").GetComponent<WearNTear>().m_burnable);
                // The wall prefab came without its building component.
                Assert.Equal("Crystal wall's building component is missing.", Assert.Throws<InvalidOperationException>(broken.Awake).Message);
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(brokenWorld);
                ZNetScene.instance = previous;
            }
        }
    }
}
