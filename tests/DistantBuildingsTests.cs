/*
 * Checks that objects five zones out get scene instances on a playing peer but not on a dedicated
 * server. A hut with a creator id and an ice shelf get instances, while a hut with no creator and
 * a rock do not. The same scene and prefabs run twice, first as a player and then as a server,
 * with a new object manager on each pass. Every global singleton the test replaces is put back in
 * finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DistantBuildingsTests
    {
        [Fact]
        public void PlayersSeeBuiltPiecesAndIceInTheFarRingButDedicatedServersDoNot()
        {
            // The plugin is touched first, before the singletons below are saved and replaced.
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZoneSystem zones) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            try
            {
                foreach (string name in new[] { "DistantHut", "IceShelf_Distant", "DistantRock" })
                {
                    ZNetView prefab = WakingScene.Prefab<ZNetView>(world, name);
                    // Only the hut prefab gets a Piece, so the two huts differ only in whether a
                    // creator is set on their data.
                    if (name == "DistantHut") prefab.gameObject.AddComponent<Piece>();
                    scene.m_prefabs.Add(prefab.gameObject);
                }
                // Awake runs again after the three prefabs are added, so the scene knows them by
                // name hash before any object is created.
                scene.Awake();
                (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
                // The player pass runs first, then the server pass, against the same scene.
                foreach (bool dedicated in new[] { false, true })
                {
                    // A fresh manager on each pass keeps the first pass's objects out of the
                    // second.
                    ZDOMan manager = new ZDOMan(64);
                    ZNet.instance.m_isDedicated = dedicated;
                    // Five zones out, in the far ring: a built hut, a hut of nobody's, an ice shelf and a rock.
                    ZDO Far(string name, float z)
                    {
                        // At x 320 with 64-unit zones the objects sit five zones from the origin,
                        // and each z offset keeps them apart.
                        ZDO zdo = manager.CreateNewZDO(new Vector3(320f, 0f, z), name.GetStableHashCode());
                        zdo.Persistent = true;
                        return zdo;
                    }
                    // built and wild use the same prefab, and only built gets a creator on the
                    // next line.
                    ZDO built = Far("DistantHut", 0f), wild = Far("DistantHut", 5f), ice = Far("IceShelf_Distant", 10f), rock = Far("DistantRock", 15f);
                    built.Set(ZDOVars.s_creator, 4711L);
                    // One run of the scene's create-and-destroy step decides which of the four
                    // objects get instances.
                    scene.CreateDestroyObjects();
                    Assert.Equal(!dedicated, scene.HaveInstance(built));
                    Assert.Equal(!dedicated, scene.HaveInstance(ice));
                    Assert.False(scene.HaveInstance(wild) || scene.HaveInstance(rock));
                    // Instances made in the player pass are destroyed before Shutdown, so none of
                    // them reach the server pass.
                    foreach (ZDO zdo in new[] { built, ice })
                        if (scene.FindInstance(zdo) is { } view) Object.Destroy(view.gameObject);
                    scene.Shutdown();
                }
            }
            finally
            {
                // Destroying the root also removes the prefab objects built under it.
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance) = (net, scenes, objects, zones);
            }
        }
    }
}
