/*
 * Checks that ZNetScene.CreateDestroyObjects skips a persistent, unowned fish on a client but
 * creates it on a server, and creates a plain networked prefab on both. It also checks that
 * IsAreaReady counts the area as ready on both sides. The scene gets two extra prefabs and is
 * woken again. Each pass uses a fresh ZDOMan, then destroys whatever was created and shuts the
 * scene down before the next pass. Every replaced global is restored in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WorldLoadingTests
    {
        [Fact]
        public void ClientsSkipUnownedFishButServersCreateThem()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZoneSystem zones) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            try
            {
                Fish fishPrefab = WakingScene.Prefab<Fish>(world, "LoadingFish");
                fishPrefab.gameObject.AddComponent<ZNetView>();
                scene.m_prefabs.Add(fishPrefab.gameObject);
                scene.m_prefabs.Add(WakingScene.Prefab<ZNetView>(world, "LoadingRock").gameObject);
                // Awake is called after the two prefabs are added, so it runs with them in the
                // prefab list.
                scene.Awake();
                (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
                foreach (bool server in new[] { false, true })
                {
                    ZDOMan manager = new ZDOMan(64);
                    ZNet.instance.m_isServer = server;
                    // Makes a ZDO at z = 10 whose prefab hash is the stable hash of the prefab's
                    // name. It is marked persistent and not yet created, with owner 0.
                    ZDO Near(string name, float x)
                    {
                        ZDO zdo = manager.CreateNewZDO(new Vector3(x, 0f, 10f), name.GetStableHashCode());
                        (zdo.Persistent, zdo.Created) = (true, false);
                        zdo.SetOwner(0L);
                        return zdo;
                    }
                    ZDO fish = Near("LoadingFish", 10f), rock = Near("LoadingRock", 12f);
                    Frames.Step(0.3f);
                    scene.CreateDestroyObjects();
                    Assert.True(scene.HaveInstance(rock));
                    // Compared with the loop flag: no fish instance on the client pass, one on the
                    // server pass.
                    Assert.Equal(server, scene.HaveInstance(fish));
                    // The area counts as ready without the fish that a client never creates.
                    Assert.True(scene.IsAreaReady(new Vector3(10f, 0f, 10f)));
                    foreach (ZDO zdo in new[] { fish, rock })
                        if (scene.FindInstance(zdo) is { } view) Object.Destroy(view.gameObject);
                    scene.Shutdown();
                }
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance) = (net, scenes, objects, zones);
            }
        }
    }
}
