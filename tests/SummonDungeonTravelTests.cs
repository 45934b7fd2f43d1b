/*
 * Holds two tests of summons and location doors. In the first, a tamed bat is destroyed at the
 * expiry carried in its ZDO when that comes before its own 60 s timer. A later expiry, or a
 * creature that is not a bat, is left alone. In the second, a host's use of a location entrance
 * goes through at once when alone. With a tamed follower, the use is held until the follower is
 * prepared, and a second use meanwhile fails. After arrival the follower is moved beside the
 * player. Doors builds the linked entrance and exit pair used for both the template and the live
 * location.
 */
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonDungeonTravelTests
    {
        [Fact]
        public void BatsArrivingThroughADoorKeepTheExpiryTheyCarried()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("BatWorld");
            GameObject[] bats = new GameObject[3];
            try
            {
                new ZDOMan(64);
                // Net time starts at 1000 s, so an expiry of 1002 leaves 2 s.
                world.AddComponent<ZNet>().SetNetTime(1000);
                world.AddComponent<ZNetScene>();
                GameObject Bat(int index, string name, double expiresAt)
                {
                    GameObject bat = bats[index] = new GameObject(name);
                    // The bat stays inactive until its ZDO is ready, so its view and timer wake
                    // bound to that ZDO.
                    bat.SetActive(false);
                    bat.AddComponent<ZNetView>();
                    bat.AddComponent<Character>();
                    TimedDestruction timer = bat.AddComponent<TimedDestruction>();
                    timer.m_timeout = 60f;
                    timer.m_triggerOnAwake = true;
                    ZDO data = ZDOMan.instance.CreateNewZDO(new Vector3(index * 5f, 30f, 0f), name.GetStableHashCode());
                    // The expiry is stored as ticks; for example 1002 s becomes 10,020,000,000
                    // ticks.
                    data.Set("valheim.epiclootprogressionfix.dungeon-bat-expiry", (long)(expiresAt * System.TimeSpan.TicksPerSecond));
                    // m_initZDO is set just before activation so the waking ZNetView adopts this
                    // ZDO and the key on it.
                    ZNetView.m_initZDO = data;
                    bat.SetActive(true);
                    return bat;
                }
                // A bat with 2 s left, one whose carried expiry is later than its own timer, and another creature.
                Bat(0, "EL_TamedBat", 1002);
                Bat(1, "EL_TamedBat", 2000);
                Bat(2, "Skeleton_Friendly", 1002);
                // Eight half-second steps are 4 s, past bat 0's 1002 but well short of the 60 s
                // timer and bat 1's 2000.
                for (int frame = 0; frame < 8; frame++) Frames.Step(0.5f);
                Assert.False(bats[0]);
                Assert.True(bats[1]);
                Assert.True(bats[2]);
            }
            finally
            {
                foreach (GameObject gone in bats)
                    if (gone) Object.Destroy(gone);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }

        // A location's two doors: the entrance on the ground and the exit in the raised interior.
        private static Teleport Doors(Transform root)
        {
            // Door puts a Teleport on a new child at the given local position.
            Teleport Door(string name, Vector3 at)
            {
                GameObject door = new GameObject(name);
                door.transform.SetParent(root);
                door.transform.localPosition = at;
                return door.AddComponent<Teleport>();
            }
            // The exit sits 5000 m above the entrance, and each door targets the other.
            Teleport entrance = Door("Entrance", new Vector3(0f, 0f, 5f)), exit = Door("Exit", new Vector3(0f, 5000f, 5f));
            (entrance.m_targetPoint, exit.m_targetPoint) = (exit, entrance);
            return entrance;
        }

        [Fact]
        public void AHostsDoorUseWaitsUntilTheServerHasPreparedItsFollowers()
        {
            _ = StartedPlugin.Plugin;
            using SpawnScene scene = new SpawnScene();
            GameObject world = new GameObject("DoorWorld"), proxy = new GameObject("LocationProxy");
            // The world is kept inactive so the crypt template and proxy prefab built under it do
            // not wake as live objects.
            world.SetActive(false);
            Character troll = null;
            GameObject floor = null;
            try
            {
                GameObject crypt = new GameObject("DoorCrypt");
                crypt.transform.SetParent(world.transform);
                crypt.AddComponent<Location>();
                Doors(crypt.transform);
                ZoneSystem.instance.m_locationProxyPrefab = WakingScene.Prefab<ZNetView>(world, "LocationProxy").gameObject;
                // Registering the proxy prefab and the "DoorCrypt" location lets the proxy find
                // its location through the hash stored on its ZDO.
                ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "DoorCrypt", m_prefab = new SoftReference<GameObject>(crypt) });
                proxy.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, "DoorCrypt".GetStableHashCode());
                proxy.AddComponent<LocationProxy>();
                // The doors under the proxy are the live pair that the player uses.
                Teleport entrance = Doors(proxy.transform);
                Player hero = Player.m_localPlayer;
                hero.gameObject.AddComponent<ZSyncTransform>();
                (hero.m_playerID, hero.m_playerName, hero.m_teleportCooldown, hero.m_lastPos) = (77L, "Hilda", 5f, Vector3.zero);
                hero.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, 77L);
                // The interior's floor under the exit.
                floor = new GameObject("DoorFloor") { layer = LayerMask.NameToLayer("static_solid") };
                floor.transform.position = new Vector3(0f, 4998.5f, 0f);
                floor.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
                // Alone, the player goes through at once, one unit in front of the exit, and stands there when the trip ends.
                Vector3 inside = new Vector3(0f, 4999f, 6f);
                Assert.True(entrance.Interact(hero, false, false));
                Assert.Equal(inside, hero.m_lastPos);
                for (int frame = 0; frame < 10; frame++) Frames.Step(0.5f);
                Assert.Equal(inside, hero.transform.position);
                // With a tamed troll following, the use is held until the server has prepared it, and a second use meanwhile fails.
                hero.transform.position = hero.m_lastPos = Vector3.zero;
                troll = scene.Spawn(new Vector3(2f, 0f, 2f));
                troll.m_tamed = true;
                troll.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
                troll.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, "Hilda");
                Frames.Step(0.2f);
                Assert.True(entrance.Interact(hero, false, false));
                // The first use is accepted but held, so the player's last position stays at zero
                // and a second use is refused.
                Assert.False(entrance.Interact(hero, false, false));
                Assert.Equal(Vector3.zero, hero.m_lastPos);
                // After 5 × 0.2 = 1 s the follower is prepared and the player is sent to the
                // interior spot.
                for (int frame = 0; frame < 5; frame++) Frames.Step(0.2f);
                Assert.Equal(inside, hero.m_lastPos);
                // After arrival the troll is moved in beside the player and the trip ends: a use of the exit starts a new one.
                for (int frame = 0; frame < 20; frame++) Frames.Step(0.5f);
                Assert.Equal(inside, hero.transform.position);
                Assert.True(Vector3.Distance(troll.transform.position, inside) < 4f, troll.transform.position.ToString());
                // The exit accepts a use, showing that the earlier trip has ended.
                Assert.True(entrance.m_targetPoint.Interact(hero, false, false));
                Assert.Equal(inside, hero.m_lastPos);
            }
            finally
            {
                // ZNet is shut down before the objects are destroyed; the using statement disposes
                // the spawn scene afterwards.
                ZNet.instance.Shutdown();
                if (troll) Object.Destroy(troll.gameObject);
                if (floor) Object.Destroy(floor);
                Object.Destroy(proxy);
                Object.Destroy(world);
            }
        }
    }
}
