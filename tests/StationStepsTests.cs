/*
 * Checks that a smelter records a new start time only once its step is due. Step sets the net
 * clock to the given second, runs one smelter update, and reads back the start time. That time is
 * stored in the ZDO as ticks and converted to seconds.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class StationStepsTests
    {
        [Fact]
        public void ASmelterStepsOnlyEveryFewSeconds()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("StepWorld"), kiln = new GameObject("StepKiln");
            try
            {
                new ZDOMan(64);
                ZNet clock = world.AddComponent<ZNet>();
                kiln.AddComponent<ZNetView>();
                Smelter smelter = kiln.AddComponent<Smelter>();
                ZDO zdo = kiln.GetComponent<ZNetView>().GetZDO();
                double Step(double seconds)
                {
                    clock.m_netTime = seconds;
                    smelter.UpdateSmelter();
                    // Ticks convert to seconds at ten million per second, so 1,000,000,000 ticks
                    // read back as 100.
                    return TimeSpan.FromTicks(zdo.GetLong(ZDOVars.s_startTime)).TotalSeconds;
                }
                // The first update at 100 s records 100; updates at 102 s leave it, and at 105 s
                // move it to 105.
                Assert.Equal(100.0, Step(100.0));
                // Two seconds later the step is not due yet; five seconds later it is.
                Assert.Equal(100.0, Step(102.0));
                Assert.Equal(105.0, Step(105.0));
            }
            finally
            {
                // Both objects are destroyed, then the saved ZNet and ZDOMan are restored.
                Object.Destroy(world);
                Object.Destroy(kiln);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
