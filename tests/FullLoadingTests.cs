/*
 * Checks how ZNet normalizes simulation distance. The near level is clamped to 2 through 4, and
 * the total is always near plus two. This holds when a host applies its own setting and when a
 * client's request arrives by RPC. A dedicated server always applies and desires level 4.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FullLoadingTests
    {
        [Fact]
        public void SimulationDistanceKeepsToThePresetsOnHostsAndDedicatedServers()
        {
            _ = StartedPlugin.Plugin;
            ZNet net = ZNet.instance;
            GameObject world = new GameObject("LoadingWorld");
            try
            {
                ZNet host = world.AddComponent<ZNet>();
                (int, int) Synced() => (host.GetSyncedSimulationDistance().NearSimulationDistance, host.GetSyncedSimulationDistance().TotalSimulationDistance);
                // A host's own setting is kept within levels 2 to 4, with two outer rows.
                host.ApplySimulationDistance(new SimulationDistance(7, 0, false));
                Assert.Equal((4, 6), Synced());
                // 1 is raised to 2, giving a total of 4 in place of the given 5.
                host.ApplySimulationDistance(new SimulationDistance(1, 5, false));
                Assert.Equal((2, 4), Synced());
                // A client's request reaches the server normalized.
                ZPackage request = new ZPackage();
                new SimulationDistance(3, 9, true).Serialize(ref request);
                // Rewound to the start so the RPC reads the request from its first byte; the
                // sender is null, and 3 with 9 comes out as 3 with 5.
                request.SetPos(0);
                host.RPC_RequestValidSimulationDistance(null, request);
                Assert.Equal((3, 5), Synced());
                // A dedicated server always wants and applies the required level.
                host.m_isDedicated = true;
                // A request for level 2 on a dedicated server still yields 4 and 6.
                host.ApplySimulationDistance(new SimulationDistance(2, 0, false));
                Assert.Equal((4, 6), Synced());
                Assert.Equal(4, host.GetDesiredSimulationDistance().NearSimulationDistance);
            }
            finally
            {
                Object.Destroy(world);
                ZNet.instance = net;
            }
        }
    }
}
