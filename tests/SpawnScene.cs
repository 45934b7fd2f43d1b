/*
 * Tests build a SpawnScene, spawn trolls through Spawn, then dispose it. The constructor registers
 * the troll prefab with the scene before Awake and installs ZNet, ZoneSystem, a ZDOMan and a
 * WorldGenerator. It then creates the zones around the origin and adds a ground collider and a
 * local player. Dispose destroys zone objects and spawned trolls by name before the objects it
 * made, then restores the six statics captured when the instance was created.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>A loaded world on flat ground with a local player and a troll prefab, spawned as the game's spawners do; disposing restores the statics.</summary>
    internal sealed class SpawnScene : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this tuple holds the statics from
        /// before the scene replaced them.
        /// </summary>
        private readonly (ZNet, ZNetScene, ZDOMan, ZoneSystem, Player, WorldGenerator) saved = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer, WorldGenerator.instance);
        private readonly GameObject world, ground, hero;
        internal readonly GameObject Troll;

        internal SpawnScene()
        {
            ZNetScene scene;
            (scene, world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            // A troll as the game's prefabs hold it: a body, a capsule, a visual and its AI.
            Troll = WakingScene.Prefab<ZNetView>(world, "PlacedTroll").gameObject;
            Troll.AddComponent<Rigidbody>();
            CapsuleCollider capsule = Troll.AddComponent<CapsuleCollider>();
            (capsule.radius, capsule.height, capsule.center) = (0.5f, 2f, Vector3.up);
            Troll.layer = LayerMask.NameToLayer("character");
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(Troll.transform);
            Troll.AddComponent<Humanoid>().m_visual = visual;
            Troll.AddComponent<MonsterAI>();
            // The troll is added to the prefab list before Awake, so it is in the list when the
            // scene sets itself up.
            scene.m_prefabs.Add(Troll);
            scene.Awake();
            (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
            new ZDOMan(64);
            WorldGenerator.instance = new WorldGenerator();
            // CreateLocalZones is called again for as long as it returns true, so the zones around
            // the origin are in place before any spawn.
            while (ZoneSystem.instance.CreateLocalZones(Vector3.zero)) { }
            ground = new GameObject("PlacedGround") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<Heightmap>().m_width = 64;
            BoxCollider floor = ground.AddComponent<BoxCollider>();
            (floor.size, floor.center) = (new Vector3(64, 1, 64), new Vector3(0, -0.5f, 0));
            hero = new GameObject("PlacedHero", typeof(ZNetView));
            Player.m_localPlayer = hero.AddComponent<Player>();
        }

        /// <summary>
        /// Spawns one troll at the given point through a CreatureSpawner, then destroys the spawner
        /// so only the creature is left.
        /// </summary>
        internal Character Spawn(Vector3 at)
        {
            GameObject spawner = new GameObject("PlacedSpawner", typeof(ZNetView));
            spawner.transform.position = at;
            spawner.AddComponent<CreatureSpawner>().m_creaturePrefab = Troll;
            Character creature = spawner.GetComponent<CreatureSpawner>().Spawn().GetComponent<Character>();
            Object.Destroy(spawner);
            return creature;
        }

        public void Dispose()
        {
            foreach (Transform item in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (item.name.StartsWith("Zone (") || item.name.StartsWith("PlacedTroll")) Object.Destroy(item.gameObject);
            foreach (GameObject gameObject in new[] { ground, hero, world }) Object.Destroy(gameObject);
            (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer, WorldGenerator.instance) = saved;
        }
    }
}
