/*
 * Checks that ZNetScene.CreateDestroyObjects skips a pass that comes right after one which created
 * nothing, runs again after a quarter second, and is not skipped after a pass that created
 * something. WakingScene builds the scene and the world object; the test adds ZNet and ZoneSystem
 * to that world and creates a fresh ZDOMan, then restores all four singletons afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LoadingPassThrottleTests
    {
        [Fact]
        public void AnUnchangedAreaSkipsItsNextPassForAQuarterSecond()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZoneSystem zones) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            try
            {
                ZNetView prefab = WakingScene.Prefab<ZNetView>(world, "ThrottledCrate");
                scene.m_prefabs.Add(prefab.gameObject);
                scene.Awake();
                (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
                ZDOMan manager = new ZDOMan(64);
                ZDO crate = manager.CreateNewZDO(new Vector3(640f, 0f, 0f), "ThrottledCrate".GetStableHashCode());
                // Ten zones away: nothing to create, and the same snapshot right after is skipped.
                scene.CreateDestroyObjects();
                // One zone out, the crate would be in range, so its absence after the next pass
                // shows that pass was skipped.
                crate.SetPosition(new Vector3(64f, 0f, 0f));
                scene.CreateDestroyObjects();
                Assert.False(scene.HaveInstance(crate));
                // A quarter second later the pass runs again and creates the crate that came near.
                Frames.Step(0.3f);
                scene.CreateDestroyObjects();
                Assert.True(scene.HaveInstance(crate));
                // A pass that created something is never followed by a skip.
                ZDO barrel = manager.CreateNewZDO(new Vector3(640f, 0f, 64f), "ThrottledCrate".GetStableHashCode());
                ZDO lamp = manager.CreateNewZDO(new Vector3(0f, 0f, 10f), "ThrottledCrate".GetStableHashCode());
                Frames.Step(0.3f);
                scene.CreateDestroyObjects();
                barrel.SetPosition(new Vector3(0f, 0f, 64f));
                // This pass comes straight after the one that created the lamp, so the barrel
                // being present shows it ran.
                scene.CreateDestroyObjects();
                Assert.True(scene.HaveInstance(lamp) && scene.HaveInstance(barrel));
                foreach (ZDO zdo in new[] { crate, barrel, lamp })
                    Object.Destroy(scene.FindInstance(zdo).gameObject);
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance) = (net, scenes, objects, zones);
            }
        }
    }
}
