/*
 * Checks the distance at which a Heightmap's detail hides. On a playing peer it follows the synced
 * zone count; on a dedicated server it stays at 1000.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DistantTerrainVisibilityTests
    {
        [Fact]
        public void TerrainHidesBeyondTheSyncedZonesOnPlayingPeersOnly()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZoneSystem zones) = (ZNet.instance, ZoneSystem.instance);
            GameObject world = new GameObject("TerrainWorld");
            try
            {
                ZNet host = world.AddComponent<ZNet>();
                world.AddComponent<ZoneSystem>();
                Heightmap terrain = world.AddComponent<Heightmap>();
                // The diagonal of a 64-unit zone is about 90.51, so six of them come to about
                // 543.06 and five to about 452.55.
                float diagonal = Mathf.Sqrt(64f * 64f * 2f);
                // Six zone rows from the centre, then five.
                Assert.Equal(6f * diagonal, terrain.GetLodHideDistance(), 3);
                // The hide distance is read fresh on each call, so applying setting 3 on the host
                // changes the next result without rebuilding the terrain.
                host.ApplySimulationDistance(SimulationDistance.GetSimulationDistance(3));
                Assert.Equal(5f * diagonal, terrain.GetLodHideDistance(), 3);
                // A dedicated server keeps the game's own distance.
                host.m_isDedicated = true;
                Assert.Equal(1000f, terrain.GetLodHideDistance());
            }
            finally
            {
                // Removes the ZNet, ZoneSystem and Heightmap together before the saved instances
                // are put back.
                Object.Destroy(world);
                (ZNet.instance, ZoneSystem.instance) = (net, zones);
            }
        }
    }
}
