/*
 * Checks ZoneSystem.UpdateTTL with one networked instance inside one of two local zones. The
 * occupied zone stays loaded while the empty one is dropped. After the instance moves away, its
 * zone is kept for up to a second before it expires. The scene's object stays inactive so
 * ZNetScene's Awake does not run, and both globals are restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ZoneExpiryChecksTests
    {
        [Fact]
        public void AnOccupiedZoneStaysForASecondWithoutRescanningAndAnEmptyOneExpires()
        {
            _ = StartedPlugin.Plugin;
            (ZoneSystem zones, ZNetScene scene) = (ZoneSystem.instance, ZNetScene.instance);
            GameObject world = new GameObject("ExpiryWorld");
            GameObject sceneWorld = new GameObject("ExpiryScene");
            sceneWorld.SetActive(false);
            try
            {
                ZoneSystem system = world.AddComponent<ZoneSystem>();
                ZNetScene.instance = sceneWorld.AddComponent<ZNetScene>();
                // With x at 640 and 900, the points lie in different zones, so each call below
                // creates its own local zones.
                Vector3 camp = new Vector3(640f, 0f, 640f), plain = new Vector3(900f, 0f, 640f);
                system.CreateLocalZones(camp);
                system.CreateLocalZones(plain);
                ZDO tent = new ZDO();
                tent.Init(new ZDOID(5L, 1u), camp);
                ZNetView view = new GameObject("tent").AddComponent<ZNetView>();
                view.transform.SetParent(sceneWorld.transform);
                ZNetScene.instance.AddInstance(tent, view);
                // With a step of 5, the empty zone at plain expires in this one call, while the
                // tent keeps camp loaded.
                system.UpdateTTL(5f);
                Assert.True(system.IsZoneLoaded(camp));
                Assert.False(system.IsZoneLoaded(plain));
                // The tent moved out, but the zone was found occupied less than a second ago.
                tent.SetPosition(new Vector3(-900f, 0f, 0f));
                system.UpdateTTL(0.1f);
                Assert.True(system.IsZoneLoaded(camp));
                // Moves the clock past the one-second window, so the next update rescans camp,
                // finds nothing in it and lets it expire.
                Frames.Step(1.1f);
                system.UpdateTTL(0.1f);
                Assert.False(system.IsZoneLoaded(camp));
            }
            finally
            {
                Object.Destroy(world);
                Object.Destroy(sceneWorld);
                (ZoneSystem.instance, ZNetScene.instance) = (zones, scene);
            }
        }
    }
}
