/*
 * Drives a full meteor strike in a built scene. A blunt blow from the local player while holding
 * one meteor charge spawns a meteor above the boar, and frames are stepped until it hits. The test
 * checks that the meteor passes the roof and a shield dome, damages the boar and a piece with no
 * creator, and spares the piece with a creator and the plant. A plain falling projectile then
 * shows that other blasts still hit that wall, and a normal bolt stops at the dome. The networking
 * singletons, the local player and the static charge count are saved beforehand and restored in
 * finally.
 */
using System.Linq;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MeteorFlightTests
    {
        [Fact]
        public void MeteorFliesThroughARoofToItsTargetAndItsBlastSparesPlayerBuildingsAndPlants()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZRoutedRpc routes, ZNetScene scene, Player local) = (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer);
            // The charge count is a static field reached through Traverse, and its saved value is
            // written back in finally.
            Traverse charges = Traverse.Create(typeof(MeteorSummoner)).Field("_charges");
            int saved = charges.GetValue<int>();
            // Constructing these replaces the ZDOMan and ZRoutedRpc instances saved above, so the
            // scene's network views get fresh objects to register with.
            new ZDOMan(64);
            new ZRoutedRpc(false);
            (ZNetScene prefabs, GameObject world) = WakingScene.Build("crystal_wall_1x1", "piece_bathtub");
            GameObject meteor = WakingScene.Prefab<Projectile>(world, MeteorSummoner.MeteorPrefabName).gameObject;
            // A 4 m blast reaches the wall and rock, each 2 m from the boar, and the plant, also 2
            // m away.
            meteor.GetComponent<Projectile>().m_aoe = 4f;
            prefabs.m_prefabs.Add(meteor);
            // Awake runs again after the meteor is added, so the scene picks it up among its
            // prefabs.
            prefabs.Awake();
            ZNet.instance = world.AddComponent<ZNet>();
            GameObject caster = new GameObject("MeteorCaster", typeof(ZNetView)), boar = new GameObject("MeteorBoar", typeof(ZNetView));
            GameObject roof = new GameObject("MeteorRoof", typeof(ZNetView)), wall = new GameObject("MeteorWall", typeof(ZNetView));
            GameObject rock = new GameObject("MeteorRock", typeof(ZNetView)), plant = new GameObject("MeteorPlant", typeof(ZNetView)), arrow = null;
            // A small shield dome stands over the boar.
            GameObject shield = new GameObject("MeteorShield");
            // The dome sits at the origin around the boar; with a 1.5 m radius, the roof at 6 m
            // lies outside it.
            shield.AddComponent<ShieldGenerator>().m_radius = 1.5f;
            try
            {
                Player player = Player.m_localPlayer = caster.AddComponent<Player>();
                // The caster stands 10 m away, outside the 4 m blast.
                caster.transform.position = new Vector3(0f, 0f, -10f);
                Character target = boar.AddComponent<Character>();
                (target.m_faction, target.m_nview) = (Character.Faction.AnimalsVeg, boar.GetComponent<ZNetView>());
                target.SetHealth(500f);
                boar.AddComponent<SphereCollider>().radius = 0.5f;
                // A roof above the boar, a wall the player built and a rock beside it, and a plant.
                (roof.transform.position, wall.transform.position, rock.transform.position, plant.transform.position) =
                    (new Vector3(0f, 6f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 0f, 0f), new Vector3(0f, 0f, 2f));
                foreach (GameObject built in new[] { roof, wall, rock })
                {
                    built.AddComponent<Piece>();
                    built.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 2f);
                    built.AddComponent<WearNTear>();
                }
                // Only the wall gets a creator, which makes it the player-built piece; the roof
                // and rock keep none.
                wall.GetComponent<Piece>().SetCreator(5L);
                plant.AddComponent<Plant>();
                plant.AddComponent<SphereCollider>().radius = 0.5f;
                plant.AddComponent<Destructible>().m_health = 50f;
                // Health reads the ZDO value with 100 as the default, so 100 means the piece was
                // never damaged.
                float Health(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 100f);

                // The player's blow with a meteor charge calls a meteor down onto the boar.
                charges.SetValue(1);
                HitData blow = new HitData { m_damage = { m_blunt = 20f } };
                blow.SetAttacker(player);
                target.Damage(blow);
                // Single picks the one spawned meteor by name prefix, skips the prefab object, and
                // throws if the count is not exactly one.
                Projectile falling = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single(p => p.name.StartsWith(MeteorSummoner.MeteorPrefabName) && p.gameObject != meteor);
                // Spawning above the 6 m roof means the meteor has to cross the roof to reach the
                // boar.
                Assert.True(falling.transform.position.y > roof.transform.position.y);
                float boarBefore = target.GetHealth();
                // At most 100 frames are stepped, stopping as soon as the meteor reports a hit.
                for (int frame = 0; frame < 100 && !falling.m_didHit; frame++) Frames.Step();
                // It passed through the roof and burst at the boar: the boar and the rock burn, the wall and the plant are spared.
                Assert.True(falling.m_didHit);
                Assert.Equal(100f, Health(roof));
                Assert.True(target.GetHealth() < boarBefore);
                Assert.True(Health(rock) < 100f);
                Assert.Equal(100f, Health(wall));
                Assert.Equal(50f, plant.GetComponent<Destructible>().m_health);

                // Any other blast hits the player's wall as usual.
                arrow = new GameObject("MeteorArrow");
                // The arrow object starts 3 m over the wall and falls straight down with a 1 m
                // fire blast, so the wall is inside its reach.
                arrow.transform.position = new Vector3(2f, 3f, 0f);
                Projectile bolt = arrow.AddComponent<Projectile>();
                bolt.m_aoe = 1f;
                bolt.Setup(player, Vector3.down * 30f, -1f, new HitData { m_damage = { m_fire = 10f } }, null, null);
                for (int frame = 0; frame < 20 && !bolt.m_didHit; frame++) Frames.Step();
                Assert.True(Health(wall) < 100f);
                // The meteor went through the dome over the boar; a plain bolt is stopped at it.
                float boarNow = target.GetHealth();
                Projectile stopped = new GameObject("MeteorStopped").AddComponent<Projectile>();
                stopped.transform.SetParent(shield.transform);
                // Starting 5 m up and falling, the bolt must cross the 1.5 m dome before it
                // reaches the boar.
                stopped.transform.position = new Vector3(0f, 5f, 0f);
                stopped.Setup(player, Vector3.down * 30f, -1f, new HitData { m_damage = { m_pierce = 10f } }, null, null);
                for (int frame = 0; frame < 20 && !stopped.m_didHit; frame++) Frames.Step();
                // Stopping above 0.5 m, the top of the boar's collider, shows that it hit the dome
                // and not the boar.
                Assert.True(stopped.m_didHit && stopped.transform.position.y > 0.5f);
                Assert.Equal(boarNow, target.GetHealth());
            }
            finally
            {
                charges.SetValue(saved);
                // Spawned meteors are removed here, apart from the prefab object.
                foreach (Projectile flown in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                    if (flown.name.StartsWith(MeteorSummoner.MeteorPrefabName) && flown.gameObject != meteor) Object.Destroy(flown.gameObject);
                // The truthiness check skips the arrow when it was never created and skips objects
                // already destroyed.
                foreach (GameObject gameObject in new[] { world, caster, boar, roof, wall, rock, plant, arrow, shield })
                    if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZDOMan.instance, ZRoutedRpc.instance, ZNetScene.instance, Player.m_localPlayer) = (net, objects, routes, scene, local);
            }
        }
    }
}
