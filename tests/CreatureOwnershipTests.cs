/*
 * Checks how ZDOMan.ReleaseNearbyZDOS assigns owners to creature ZDOs near a point, and that a
 * playing character publishes the zones it has loaded. WakingScene builds a scene with a boar
 * prefab, ZNet and ZoneSystem are added to it, and local zones are created around the origin. Boar
 * ZDOs at set distances with set owners are then released, once with a local player and once
 * without. The swapped globals and the local player are restored at the end.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureOwnershipTests
    {
        [Fact]
        public void CreaturesGoToAPlayerWhoseLoadedAreaCoversThemOrToNobody()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZoneSystem zones, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            GameObject hero = null;
            try
            {
                scene.m_prefabs.Add(WakingScene.Prefab<MonsterAI>(world, "OwnedBoar").gameObject);
                // The scene is woken again after the boar prefab is added, so that prefab is
                // registered too.
                scene.Awake();
                (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
                ZDOMan manager = new ZDOMan(64);
                long self = ZNet.GetUID();
                hero = new GameObject("OwnerHero", typeof(ZNetView));
                Player player = hero.AddComponent<Player>();
                // CreateLocalZones is repeated until it returns false, so every zone around the
                // origin is in place before any ZDO is placed.
                while (ZoneSystem.instance.CreateLocalZones(Vector3.zero)) { }
                ZDO Boar(float x, long owner)
                {
                    // The prefab hash comes from the same name the scene registered.
                    ZDO boar = manager.CreateNewZDO(new Vector3(x, 0f, 0f), "OwnedBoar".GetStableHashCode());
                    boar.Persistent = true;
                    boar.SetOwner(owner);
                    return boar;
                }
                foreach (bool playing in new[] { true, false })
                {
                    // With no local player nothing is claimed, and all three boars end with owner
                    // 0.
                    Player.m_localPlayer = playing ? player : null;
                    // Near, held by a peer that is gone; beyond the 200 m reach though in a near zone; near and already ours.
                    ZDO stray = Boar(30f, 4711L), far = Boar(230f, 4711L), kept = Boar(20f, self);
                    manager.ReleaseNearbyZDOS(Vector3.zero, self);
                    Assert.Equal(playing ? self : 0L, stray.GetOwner());
                    // At 230 m the boar is past the 200 m reach, so even a playing owner does not
                    // take it.
                    Assert.Equal(0L, far.GetOwner());
                    // Without a player, even a boar already owned by self is given up.
                    Assert.Equal(playing ? self : 0L, kept.GetOwner());
                }
                // The playing character publishes the zones it has loaded.
                Player.m_localPlayer = player;
                // The simulation distance is applied before the frame in which the player writes
                // its sectors.
                ZNet.instance.ApplySimulationDistance(SimulationDistance.GetSimulationDistance(2));
                Frames.Step();
                // The zone holding the origin appears as |0,0| in the string stored under
                // epicloot_progression_loaded_sectors on the hero's ZDO.
                Assert.Contains("|0,0|", hero.GetComponent<ZNetView>().GetZDO().GetString("epicloot_progression_loaded_sectors".GetStableHashCode(), ""));
            }
            finally
            {
                // The zone objects are not held by any variable here, so they are found by the
                // "Zone (" prefix of their names.
                foreach (Transform zone in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (zone.name.StartsWith("Zone (")) Object.Destroy(zone.gameObject);
                if (hero) Object.Destroy(hero);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer) = (net, scenes, objects, zones, local);
            }
        }
    }
}
