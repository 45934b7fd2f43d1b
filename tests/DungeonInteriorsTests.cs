/*
 * Checks the dungeon reset code of StarLevelSystem as this plugin uses it. New location entrances
 * get a reset timestamp. An entered crypt with a zero reset time has its interior respawned once
 * the player is back on the surface. A surface camp whose terrain record can't be read keeps its
 * objects. The second and third tests build a world from ZNet, ZNetScene and ZoneSystem that stays
 * inactive while it is set up, then place locations with SpawnLocation and advance frames. The
 * static reset state and every replaced singleton are restored in finally, so later tests start
 * clean.
 */
using System.Collections.Generic;
using System.Linq;
using StarLevelSystem.Data;
using StarLevelSystem.modules.LocationReset;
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
            // The world stays inactive in this test, so ZoneSystem's own startup never runs and
            // only SpawnLocation is exercised.
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                ZoneSystem system = world.AddComponent<ZoneSystem>();
                system.m_locationProxyPrefab = WakingScene.Prefab<ZNetView>(world, "InteriorProxy").gameObject;
                // The crypt prefab is wrapped in a SoftReference, which is the form SpawnLocation
                // takes its prefab in.
                ZoneSystem.ZoneLocation crypt = new ZoneSystem.ZoneLocation { m_prefabName = "InteriorCrypt", m_prefab = new SoftReference<GameObject>(WakingScene.Prefab<Transform>(world, "InteriorCrypt").gameObject) };
                // Seconds since the Unix epoch, taken before spawning, are the lower bound for
                // each stamp.
                long before = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Two dungeons placed by the world generator: each entrance proxy carries the time it was made.
                foreach (Vector3 at in new[] { new Vector3(100f, 0f, 100f), new Vector3(-300f, 0f, 500f) })
                    system.SpawnLocation(crypt, 7, at, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, true);
                // Only active objects named after the proxy prefab are counted, which leaves out
                // the inactive prefab itself.
                ZNetView[] proxies = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name.StartsWith("InteriorProxy") && view.gameObject.activeInHierarchy).ToArray();
                Assert.Equal(2, proxies.Length);
                // Each stamp must fall within five seconds after before.
                Assert.All(proxies, proxy => Assert.InRange(proxy.GetZDO().GetLong(DungeonInteriors.ResetKey), before, before + 5));
            }
            finally
            {
                // Spawned clones carry the (Clone) suffix, so this matches the proxies but not
                // their prefab, and each ZDO's extra data is released before its object goes.
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name.StartsWith("InteriorProxy(")))
                {
                    if (view.GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(view.gameObject);
                }
                Object.Destroy(world);
                (ZoneSystem.instance, ZDOMan.instance) = (zones, objects);
            }
        }

        [Fact]
        public void AnEnteredDungeonIsRebuiltOnceItsVisitorLeaves()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZoneSystem zones, ZDOMan objects, WorldGenerator generator, Player local) =
                (ZNet.instance, ZNetScene.instance, ZoneSystem.instance, ZDOMan.instance, WorldGenerator.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RebuildWorld"), prefabs = new GameObject("RebuildPrefabs");
            prefabs.SetActive(false);
            Player player = null;
            GameObject crypt = null, plain = null;
            try
            {
                // Location prefabs, loaded before any world: a crypt whose chest and pot lie down in
                // the interior, with a stone at its door, and a barrow holding an urn.
                ZDOMan.instance = null;
                (crypt, plain) = (new GameObject("RebuildCrypt", typeof(Location)), new GameObject("RebuildBarrow", typeof(Location)));
                // Chest, pot and stone are children of the crypt and urn a child of the barrow;
                // the next line places all but the stone at height 5000, down in the interior.
                ZNetView chest = WakingScene.Prefab<ZNetView>(crypt, "RebuildChest"), pot = WakingScene.Prefab<ZNetView>(crypt, "RebuildPot"), stone = WakingScene.Prefab<ZNetView>(crypt, "RebuildStone");
                ZNetView urn = WakingScene.Prefab<ZNetView>(plain, "RebuildUrn");
                (chest.transform.position, pot.transform.position, stone.transform.position, urn.transform.position) = (new Vector3(0f, 5000f, 0f), new Vector3(3f, 5000f, 0f), new Vector3(5f, 0f, 0f), new Vector3(0f, 5000f, 0f));
                // The manager is made only now, so the location prefabs were built with none in
                // place.
                new ZDOMan(64);
                // A fixed seed gives the world generator the same world on every run.
                WorldGenerator.instance = new WorldGenerator { m_seed = 1000 };
                // The world object is kept inactive until its prefab list and proxy prefab are
                // filled in, so its components wake with them already set.
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { chest.gameObject, pot.gameObject, stone.gameObject, urn.gameObject });
                ZoneSystem system = world.AddComponent<ZoneSystem>();
                system.m_locationProxyPrefab = WakingScene.Prefab<ZNetView>(prefabs, "RebuildProxy").gameObject;
                world.SetActive(true);
                player = new GameObject("RebuildPlayer", typeof(ZNetView)).AddComponent<Player>();
                // This player is made the local player, and its position is what the visits below
                // move.
                Player.m_localPlayer = player;
                ZoneSystem.ZoneLocation Place(GameObject prefab, Vector3 at)
                {
                    ZoneSystem.ZoneLocation location = new ZoneSystem.ZoneLocation { m_prefabName = prefab.name, m_prefab = new SoftReference<GameObject>(prefab) };
                    system.SpawnLocation(location, 7, at, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, true);
                    // The zone is added to ZoneSystem's private generated set through Traverse, so
                    // it counts as already generated.
                    HarmonyLib.Traverse.Create(system).Field<HashSet<Vector2s>>("m_generatedZones").Value.Add(ZoneSystem.GetZone(at));
                    return location;
                }
                // The two doors are 1280 units apart in x, so they lie in different zones.
                Vector3 door = new Vector3(640f, 0f, 640f), barrowDoor = new Vector3(-640f, 0f, 640f);
                // The crypt resets as soon as it is empty; the barrow has no reset configured.
                LocationResetData.Entries[Place(crypt, door).Hash] = new LocationResetData.ResolvedResetEntry { ResetSeconds = 0f };
                Place(plain, barrowDoor);
                LocationResetControl.Ready = true;
                List<ZDO> Found(Vector3 at, ZNetView prefab)
                {
                    List<ZDO> found = new List<ZDO>();
                    // A SimulationDistance of zero area limits the search to the door's own zone.
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(0, 0, false), found);
                    // Only valid objects whose prefab hash matches are kept, so destroyed ones
                    // drop out of the count.
                    return found.Where(zdo => zdo.IsValid() && zdo.GetPrefab() == prefab.name.GetStableHashCode()).ToList();
                }
                int Count(Vector3 at, ZNetView prefab) => Found(at, prefab).Count;
                // The proxy is looked up by zone and by the hash of the location prefab's name:
                // the crypt for the crypt's door, the barrow otherwise.
                ZDO Proxy(Vector3 at) => ResetTargets.FindLocationProxy(ZoneSystem.GetZone(at), (at == door ? crypt : plain).name.GetStableHashCode());
                void Visit(Vector3 at)
                {
                    // 5000 above the door puts the player down in dungeon space.
                    player.transform.position = at + new Vector3(0f, 5000f, 0f);
                    // Each step advances 1.1 seconds, so the two of them pass more than two
                    // seconds with the player inside.
                    Frames.Step(1.1f);
                    Frames.Step(1.1f);
                }
                // Going down into the barrow starts no timer.
                Visit(barrowDoor);
                // The barrow has no entry in Entries, so its proxy's timer reads 0.
                Assert.Equal(0L, DungeonResetTimers.Read(Proxy(barrowDoor)));
                // Going down into the crypt starts its timer, and the player breaks the pot.
                Visit(door);
                Assert.NotEqual(0L, DungeonResetTimers.Read(Proxy(door)));
                Assert.Equal(1, Count(door, pot));
                // The pot's instance is destroyed through the scene, and the count right after
                // shows its data gone as well.
                ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(Found(door, pot)[0]).gameObject);
                Assert.Equal((1, 0), (Count(door, chest), Count(door, pot)));
                // Once the player is back outside, the interior is spawned anew; the stone at the door is not doubled.
                player.transform.position = door + Vector3.right * 10f;
                Frames.Step(1.1f);
                Frames.Step(1.1f);
                // Chest and pot are back to one each, and the stone, outside the interior, is
                // still one.
                Assert.Equal((1, 1, 1), (Count(door, chest), Count(door, pot), Count(door, stone)));
                Assert.Equal(0L, DungeonResetTimers.Read(Proxy(door)));
            }
            finally
            {
                // Ready and Entries are static and would otherwise carry over into other tests.
                LocationResetControl.Ready = false;
                LocationResetData.Entries.Clear();
                // ZNet is shut down before the world object holding it is destroyed.
                if (ZNet.instance) ZNet.instance.Shutdown();
                // Every object named with this test's prefix is destroyed, spawned clones
                // included.
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name.StartsWith("Rebuild")))
                    Object.Destroy(view.gameObject);
                Object.Destroy(world);
                foreach (GameObject gameObject in new[] { crypt, plain, prefabs }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZoneSystem.instance, ZDOMan.instance, WorldGenerator.instance, Player.m_localPlayer) = (net, scene, zones, objects, generator, local);
            }
        }

        [Fact]
        public void ASurfaceSiteWhoseTerrainRecordCannotBeReadKeepsItsObjects()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZoneSystem zones, ZDOMan objects, WorldGenerator generator, Player local) =
                (ZNet.instance, ZNetScene.instance, ZoneSystem.instance, ZDOMan.instance, WorldGenerator.instance, Player.m_localPlayer);
            GameObject world = new GameObject("SurfaceWorld"), prefabs = new GameObject("SurfacePrefabs");
            prefabs.SetActive(false);
            Player player = null;
            GameObject camp = null;
            try
            {
                // A camp on the surface with a log beside its centre.
                ZDOMan.instance = null;
                // The camp's only object is a log two units from its centre.
                camp = new GameObject("SurfaceCamp", typeof(Location));
                ZNetView log = WakingScene.Prefab<ZNetView>(camp, "SurfaceLog");
                log.transform.position = new Vector3(2f, 0f, 0f);
                new ZDOMan(64);
                WorldGenerator.instance = new WorldGenerator { m_seed = 1000 };
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(log.gameObject);
                ZoneSystem system = world.AddComponent<ZoneSystem>();
                system.m_locationProxyPrefab = WakingScene.Prefab<ZNetView>(prefabs, "SurfaceProxy").gameObject;
                world.SetActive(true);
                player = new GameObject("SurfacePlayer", typeof(ZNetView)).AddComponent<Player>();
                Player.m_localPlayer = player;
                Vector3 door = new Vector3(640f, 0f, 640f);
                ZoneSystem.ZoneLocation location = new ZoneSystem.ZoneLocation { m_prefabName = camp.name, m_prefab = new SoftReference<GameObject>(camp) };
                system.SpawnLocation(location, 7, door, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, true);
                HarmonyLib.Traverse.Create(system).Field<HashSet<Vector2s>>("m_generatedZones").Value.Add(ZoneSystem.GetZone(door));
                // With ResetSeconds at 0, the camp has a reset configured that needs no waiting
                // time.
                LocationResetData.Entries[location.Hash] = new LocationResetData.ResolvedResetEntry { ResetSeconds = 0f };
                LocationResetControl.Ready = true;
                // The zone's terrain record holds a vertex grid that is not square.
                ZPackage record = new ZPackage();
                record.Write(1);
                record.Write(1);
                record.Write(door);
                record.Write(0f);
                record.Write(3);
                ZDOMan.instance.CreateNewZDO(door, "_TerrainCompiler".GetStableHashCode()).Set(ZDOVars.s_TCData, Utils.Compress(record.GetArray()));
                int Logs()
                {
                    List<ZDO> found = new List<ZDO>();
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(door), new SimulationDistance(0, 0, false), found);
                    // Counts valid log objects in the door's zone only.
                    return found.Count(zdo => zdo.IsValid() && zdo.GetPrefab() == log.name.GetStableHashCode());
                }
                // Before any visit the camp holds its one log.
                Assert.Equal(1, Logs());
                // The player walks through the camp, then far away, and its reset comes due.
                player.transform.position = door;
                Frames.Step(1.1f);
                // 3000 units away is far outside the camp's zone.
                player.transform.position = door + Vector3.right * 3000f;
                // Four more steps of 1.1 seconds pass with the player away.
                for (int i = 0; i < 4; i++) Frames.Step(1.1f);
                // The reset fails on the record and leaves the camp as it was.
                Assert.Equal(1, Logs());
            }
            finally
            {
                // The static reset state is cleared here, as in the rebuild test, so it does not
                // carry over into other tests.
                LocationResetControl.Ready = false;
                LocationResetData.Entries.Clear();
                if (ZNet.instance) ZNet.instance.Shutdown();
                foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(view => view.name.StartsWith("Surface")))
                    Object.Destroy(view.gameObject);
                Object.Destroy(world);
                foreach (GameObject gameObject in new[] { camp, prefabs }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZoneSystem.instance, ZDOMan.instance, WorldGenerator.instance, Player.m_localPlayer) = (net, scene, zones, objects, generator, local);
            }
        }
    }
}
