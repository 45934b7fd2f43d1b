/*
 * Checks that, with the NetworkPerformanceSystem ownership option on, a persistent boar held by an
 * absent peer goes to the local peer when ReleaseNearbyZDOS runs with a local player, and is
 * cleared to owner 0 without one. The test builds a small scene with a boar prefab, puts in its
 * own ZNet, ZoneSystem, ZDOMan and local player, and loads the zones around the origin. It then
 * runs the same case twice, with and without a player. The config value and all replaced globals
 * are restored afterwards.
 */
using NetworkPerformanceSystem;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NetworkPerformanceOwnershipTests
    {
        [Fact]
        public void CreaturesStillChangeHandsWhenNetworkPerformanceSkipsTheReleaseLoop()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZoneSystem zones, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer);
            bool handling = NetworkPerformanceSystemPlugin.OwnershipHandling.Value;
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            GameObject hero = null;
            try
            {
                NetworkPerformanceSystemPlugin.OwnershipHandling.Value = true;
                // The boar prefab is added before Awake is called, so the scene's setup sees it
                // among its prefabs.
                scene.m_prefabs.Add(WakingScene.Prefab<MonsterAI>(world, "NpsBoar").gameObject);
                scene.Awake();
                (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
                ZDOMan manager = new ZDOMan(64);
                long self = ZNet.GetUID();
                hero = new GameObject("NpsHero", typeof(ZNetView));
                Player player = hero.AddComponent<Player>();
                // Repeats until a call returns false, so the zones around the origin exist before
                // any ownership check.
                while (ZoneSystem.instance.CreateLocalZones(Vector3.zero)) { }
                foreach (bool playing in new[] { true, false })
                {
                    Player.m_localPlayer = playing ? player : null;
                    // Near boars held by a peer that is gone; the game's loop never runs.
                    ZDO stray = manager.CreateNewZDO(new Vector3(30f, 0f, 0f), "NpsBoar".GetStableHashCode());
                    stray.Persistent = true;
                    // The creature sits 30 m from the origin, and its owner id matches no peer in
                    // this test.
                    stray.SetOwner(4711L);
                    manager.ReleaseNearbyZDOS(Vector3.zero, self);
                    // With a player the local uid must own the boar; without one its owner must be
                    // 0.
                    Assert.Equal(playing ? self : 0L, stray.GetOwner());
                }
            }
            finally
            {
                NetworkPerformanceSystemPlugin.OwnershipHandling.Value = handling;
                // Zone creation leaves objects whose names start with "Zone ("; they are found by
                // name and destroyed.
                foreach (Transform zone in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (zone.name.StartsWith("Zone (")) Object.Destroy(zone.gameObject);
                if (hero) Object.Destroy(hero);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer) = (net, scenes, objects, zones, local);
            }
        }
    }
}
