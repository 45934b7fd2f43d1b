/*
 * Checks that ZNetScene's Awake makes the crystal wall and hot tub prefabs unburnable while the
 * wood wall stays burnable. A scene without the hot tub prefab throws an InvalidOperationException
 * that names the missing component. WakingScene builds both scenes; both worlds are destroyed and
 * the prior ZNetScene is restored.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class FireproofPiecesTests
    {
        [Fact]
        public void CrystalWallAndHotTubPrefabsStopBurningAndAMissingOneIsReported()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene previous = ZNetScene.instance;
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub", "wood_wall");
            (ZNetScene bare, GameObject bareWorld) = WakingScene.Build("crystal_wall_1x1");
            try
            {
                scene.Awake();
                Assert.False(scene.GetPrefab("crystal_wall_1x1").GetComponent<WearNTear>().m_burnable);
                Assert.False(scene.GetPrefab("piece_bathtub").GetComponent<WearNTear>().m_burnable);
                // The wood wall is not on the fireproof list, so it keeps burning.
                Assert.True(scene.GetPrefab("wood_wall").GetComponent<WearNTear>().m_burnable);
                // A game without the hot tub prefab: its loss is named, not skipped.
                Assert.Equal("Hot tub's building component is missing.", Assert.Throws<InvalidOperationException>(bare.Awake).Message);
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(bareWorld);
                ZNetScene.instance = previous;
            }
        }
    }
}
