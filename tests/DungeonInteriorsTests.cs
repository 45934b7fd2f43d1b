using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DungeonInteriorsTests
    {
        [Fact]
        public void EachNewLocationEntranceIsStampedWithItsResetTime()
        {
            _ = StartedPlugin.Plugin;
            (ZoneSystem zones, ZDOMan objects) = (ZoneSystem.instance, ZDOMan.instance);
            GameObject world = new GameObject("InteriorWorld");
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                ZoneSystem system = world.AddComponent<ZoneSystem>();
                system.m_locationProxyPrefab = WakingScene.Prefab<ZNetView>(world, "InteriorProxy").gameObject;
                ZoneSystem.ZoneLocation crypt = new ZoneSystem.ZoneLocation { m_prefabName = "InteriorCrypt", m_prefab = new SoftReference<GameObject>(WakingScene.Prefab<Transform>(world, "InteriorCrypt").gameObject) };
                long before = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Two dungeons placed by the world generator: each entrance proxy carries the time it was made.
                foreach (Vector3 at in new[] { new Vector3(100f, 0f, 100f), new Vector3(-300f, 0f, 500f) })
                    system.SpawnLocation(crypt, 7, at, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, true);
                ZNetView[] proxies = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name.StartsWith("InteriorProxy") && view.gameObject.activeInHierarchy).ToArray();
                Assert.Equal(2, proxies.Length);
                Assert.All(proxies, proxy => Assert.InRange(proxy.GetZDO().GetLong(DungeonInteriors.ResetKey), before, before + 5));
            }
            finally
            {
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name.StartsWith("InteriorProxy(")))
                {
                    if (view.GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(view.gameObject);
                }
                Object.Destroy(world);
                (ZoneSystem.instance, ZDOMan.instance) = (zones, objects);
            }
        }
    }
}
