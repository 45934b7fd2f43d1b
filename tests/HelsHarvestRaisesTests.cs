using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HelsHarvestRaisesTests
    {
        [Fact]
        public void ThrallsRiseFromShallowsButNotFromDeepWater()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ZoneSystem zones) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance);
            GameObject world = new GameObject("HelWorld"), thrall = new GameObject("EL_HelThrall"), ground = new GameObject("HelGround");
            GameObject sea = new GameObject("HelSea");
            Player player = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(thrall);
                world.AddComponent<ZoneSystem>();
                world.SetActive(true);
                (ground.AddComponent<BoxCollider>().size, ground.transform.position) = (new Vector3(20f, 1f, 20f), new Vector3(0f, 9.5f, 0f));
                WaterVolume water = sea.AddComponent<WaterVolume>();
                player = new GameObject("HelPlayer", typeof(ZNetView)).AddComponent<Player>();
                int Raised(float surface)
                {
                    water.transform.position = new Vector3(0f, surface, 0f);
                    player.m_nview.InvokeRPC("el-helraise", new Vector3(0f, 10.5f, 0f), 0f, 1);
                    return Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(found => found.name == "EL_HelThrall(Clone)");
                }
                // Water at most a metre over the ground lets the thrall rise; deeper water keeps it down.
                Assert.Equal(1, Raised(10.3f));
                Assert.Equal(1, Raised(12f));
            }
            finally
            {
                foreach (Transform found in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(found => found.name == "EL_HelThrall(Clone)"))
                    Object.Destroy(found.gameObject);
                foreach (GameObject gameObject in new[] { world, thrall, ground, sea }) Object.Destroy(gameObject);
                if (player) Object.Destroy(player.gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance) = (net, scene, objects, routes, zones);
            }
        }
    }
}
