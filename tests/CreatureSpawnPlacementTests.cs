using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureSpawnPlacementTests
    {
        [Fact]
        public void ASpawnedCreatureIsHeldUntilPlacedOnClearGround()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scenes, ZDOMan objects, ZoneSystem zones, Player local, WorldGenerator generator) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer, WorldGenerator.instance);
            (ZNetScene scene, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            GameObject ground = new GameObject("PlacedGround"), rock = new GameObject("PlacedRock");
            GameObject hero = null;
            try
            {
                // A troll as the game's prefabs hold it: a body, a capsule, a visual and its AI.
                GameObject troll = WakingScene.Prefab<ZNetView>(world, "PlacedTroll").gameObject;
                troll.AddComponent<Rigidbody>();
                CapsuleCollider capsule = troll.AddComponent<CapsuleCollider>();
                (capsule.radius, capsule.height, capsule.center) = (0.5f, 2f, Vector3.up);
                troll.layer = LayerMask.NameToLayer("character");
                GameObject visual = new GameObject("Visual");
                visual.transform.SetParent(troll.transform);
                troll.AddComponent<Humanoid>().m_visual = visual;
                troll.AddComponent<MonsterAI>();
                scene.m_prefabs.Add(troll);
                scene.Awake();
                (ZNet.instance, ZoneSystem.instance) = (world.AddComponent<ZNet>(), world.AddComponent<ZoneSystem>());
                new ZDOMan(64);
                WorldGenerator.instance = new WorldGenerator();
                while (ZoneSystem.instance.CreateLocalZones(Vector3.zero)) { }
                // Flat ground, with a boulder on one spawner's spot.
                ground.layer = LayerMask.NameToLayer("terrain");
                ground.AddComponent<Heightmap>().m_width = 64;
                BoxCollider floor = ground.AddComponent<BoxCollider>();
                (floor.size, floor.center) = (new Vector3(64, 1, 64), new Vector3(0, -0.5f, 0));
                BoxCollider boulder = rock.AddComponent<BoxCollider>();
                (boulder.size, boulder.center) = (new Vector3(1, 0.4f, 1), new Vector3(-10, 0.2f, 10));
                hero = new GameObject("PlacedHero", typeof(ZNetView));
                Player.m_localPlayer = hero.AddComponent<Player>();
                Character Spawn(Vector3 at)
                {
                    GameObject spawner = new GameObject("PlacedSpawner", typeof(ZNetView));
                    spawner.transform.position = at;
                    spawner.AddComponent<CreatureSpawner>().m_creaturePrefab = troll;
                    Character creature = spawner.GetComponent<CreatureSpawner>().Spawn().GetComponent<Character>();
                    Object.Destroy(spawner);
                    return creature;
                }
                Character clear = Spawn(new Vector3(10, 0, 10)), blocked = Spawn(new Vector3(-10, 0, 10));
                // Until placed, the new creature thinks nothing, shows no bar and takes no damage.
                Assert.True(FreshCreatureSpawns.Waiting(clear));
                Assert.False(clear.GetComponent<MonsterAI>().UpdateAI(0.1f));
                HitData hit = new HitData();
                hit.m_damage.m_slash = 10f;
                hit.SetAttacker(Player.m_localPlayer);
                float health = clear.GetHealth();
                clear.Damage(hit);
                Assert.Equal(health, clear.GetHealth());
                Frames.Step();
                // Then it stands where it was spawned, or on the low boulder that filled its spot, not inside it.
                Assert.False(FreshCreatureSpawns.Waiting(clear) || FreshCreatureSpawns.Waiting(blocked));
                Assert.True(Vector3.Distance(clear.transform.position, new Vector3(10, 0, 10)) < 0.1f, clear.transform.position.ToString());
                Assert.True(blocked.transform.position.y >= 0.39f, blocked.transform.position.ToString());
                clear.Damage(hit);
                Assert.True(clear.GetHealth() < health);
            }
            finally
            {
                foreach (Transform item in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (item.name.StartsWith("Zone (") || item.name.StartsWith("PlacedTroll")) Object.Destroy(item.gameObject);
                foreach (GameObject gameObject in new[] { ground, rock, hero, world }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Player.m_localPlayer, WorldGenerator.instance) = (net, scenes, objects, zones, local, generator);
            }
        }
    }
}
