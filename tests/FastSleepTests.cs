/*
 * Checks the night skip on a server. After SkipToMorning, EnvMan's private UpdateTimeSkip first
 * holds the net time still. After about two seconds of real time it sets the time to the morning
 * and ends the skip. Previous singletons are restored in finally.
 */
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FastSleepTests
    {
        [Fact]
        public void TheServerHoldsThenRampsTheNightSkipToMorning()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, EnvMan sky) = (ZNet.instance, EnvMan.instance);
            GameObject world = new GameObject("SleepWorld");
            // An inactive object keeps the added components from running Awake and Update on their
            // own; the test drives UpdateTimeSkip by reflection instead.
            world.SetActive(false);
            try
            {
                ZNet server = ZNet.instance = world.AddComponent<ZNet>();
                EnvMan env = EnvMan.instance = world.AddComponent<EnvMan>();
                // Night of day 3: morning comes at 3 × 1200 + 180 seconds.
                server.SetNetTime(3000.0);
                void Tick() => AccessTools.Method(typeof(EnvMan), "UpdateTimeSkip").Invoke(env, new object[] { 0.02f });
                env.SkipToMorning();
                // The sky holds still for a moment...
                Tick();
                Assert.Equal(3000.0, server.GetTimeSeconds());
                Assert.True(env.IsTimeSkipping());
                // ...then runs to the morning within two seconds and stops there.
                Thread.Sleep(2100);
                Tick();
                Assert.Equal(3780.0, server.GetTimeSeconds());
                Assert.False(env.IsTimeSkipping());
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, EnvMan.instance) = (net, sky);
            }
        }
    }
}
