/*
 * Checks how far CreateLocalZones loads zones around the origin on a ZNet that is not dedicated
 * compared with one that is. For each mode a new ZoneSystem is added, and CreateLocalZones is
 * called until it reports no more work or 500 passes have run. Zones at chosen coordinates are
 * then probed. The finally block destroys every object named as a zone and restores the saved
 * globals.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DistantBuildingTerrainTests
    {
        [Fact]
        public void PlayingPeersLoadZonesOutToTheWholeSimulationDistance()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZoneSystem zones) = (ZNet.instance, ZoneSystem.instance);
            GameObject world = new GameObject("ZoneWorld");
            try
            {
                ZNet host = world.AddComponent<ZNet>();
                foreach (bool dedicated in new[] { false, true })
                {
                    host.m_isDedicated = dedicated;
                    ZoneSystem loader = world.AddComponent<ZoneSystem>();
                    // Each pass creates one zone, until none is left to make.
                    for (int pass = 0; pass < 500 && loader.CreateLocalZones(Vector3.zero); pass++) { }
                    // Near distance 4 and two outer rows: the game's pass reaches 4 zones, this one 6.
                    Assert.True(loader.IsZoneLoaded(new Vector2s(4, 0)));
                    // Only the non-dedicated host reaches column 6 and the corner zone at (-5,3).
                    Assert.Equal(!dedicated, loader.IsZoneLoaded(new Vector2s(6, 0)));
                    Assert.Equal(!dedicated, loader.IsZoneLoaded(new Vector2s(-5, 3)));
                    // (6,1) stays unloaded in both modes, so the outer reach does not cover a full
                    // square.
                    Assert.False(loader.IsZoneLoaded(new Vector2s(6, 1)));
                    // The loader is destroyed before the next pass, so each mode starts with a new
                    // ZoneSystem.
                    Object.Destroy(loader);
                }
            }
            finally
            {
                // Zone objects are found by their name prefix, because they are created apart from
                // the test's own objects.
                foreach (Transform zone in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (zone.name.StartsWith("Zone (")) Object.Destroy(zone.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZoneSystem.instance) = (net, zones);
            }
        }
    }
}
