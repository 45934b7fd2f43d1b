/*
 * Checks the private Vine.CheckBerryBlocker on a vine with three grown branches whose berries
 * respawn after ten minutes. A pick more recent than the respawn time keeps its stored picked
 * time. An overdue pick is given a new one. Grow and CheckBerryBlocker are reached by reflection,
 * and the ZNet clock set at 7200 seconds is the time picks are measured back from.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class VineRegrowthTests
    {
        [Fact]
        public void ABlockedVineIsNotPickedAgainUntilItsRegrowthIsOverdue()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("VineWorld"), recent = new GameObject("VineRecent"), old = new GameObject("VineOld");
            try
            {
                new ZDOMan(64);
                ZNet clock = world.AddComponent<ZNet>();
                // 7200 seconds of net time leaves room to place a pick 60 minutes (3600 s) in the
                // past.
                clock.m_netTime = 7200.0;
                // A vine with three branches, picked some minutes ago; its berries respawn after ten.
                long Check(GameObject body, double minutesAgo)
                {
                    ZDO zdo = body.AddComponent<ZNetView>().GetZDO();
                    zdo.Set("picked", true);
                    // The picked time is stored in ticks: five minutes back is the clock's ticks
                    // minus 3,000,000,000.
                    long picked = clock.GetTime().Ticks - TimeSpan.FromMinutes(minutesAgo).Ticks;
                    zdo.Set(ZDOVars.s_pickedTime, picked);
                    body.AddComponent<Pickable>().m_respawnTimeMinutes = 10f;
                    Vine vine = body.AddComponent<Vine>();
                    for (int branch = 0; branch < 3; branch++)
                        AccessTools.Method(typeof(Vine), "Grow").Invoke(vine, null);
                    AccessTools.Method(typeof(Vine), "CheckBerryBlocker").Invoke(vine, null);
                    // Returns how far the stored picked time moved: zero when it was kept, nonzero
                    // when it was rewritten.
                    return picked - zdo.GetLong(ZDOVars.s_pickedTime);
                }
                // A recent pick keeps its time; an overdue one is marked picked anew.
                Assert.Equal(0L, Check(recent, 5));
                Assert.NotEqual(0L, Check(old, 60));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, recent, old })
                    Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
