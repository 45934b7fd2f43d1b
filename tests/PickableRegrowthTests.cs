/*
 * Loads bushes from saved ZDOs marked as picked at a chosen time in the past. A bush whose
 * ten-minute respawn time has already run out should come in unpicked. A recently picked bush
 * should stay picked until the clock moves on and its hover text is asked for. The ZNet and ZDOMan
 * singletons are put back afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class PickableRegrowthTests
    {
        [Fact]
        public void AnOverdueBushRegrowsWhenItLoadsOrIsLookedAt()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("RegrowWorld");
            List<GameObject> bushes = new List<GameObject>();
            try
            {
                new ZDOMan(64);
                ZNet clock = world.AddComponent<ZNet>();
                // Net time starts at 7200 seconds, so picked times of 60 and 5 minutes earlier
                // stay positive.
                clock.m_netTime = 7200.0;
                // A bush that respawns after ten minutes, saved as picked some minutes ago.
                Pickable Load(double minutesAgo)
                {
                    ZDO saved = ZDOMan.instance.CreateNewZDO(Vector3.zero, "RegrowBush".GetStableHashCode());
                    saved.Set("picked", true);
                    saved.Set(ZDOVars.s_pickedTime, clock.GetTime().Ticks - TimeSpan.FromMinutes(minutesAgo).Ticks);
                    GameObject bush = new GameObject("RegrowBush");
                    bushes.Add(bush);
                    // The bush stays inactive while ZNetView.m_initZDO is set and the components
                    // are added, so the view is set up from the saved ZDO when the bush is
                    // activated.
                    bush.SetActive(false);
                    ZNetView.m_initZDO = saved;
                    bush.AddComponent<ZNetView>();
                    bush.AddComponent<Pickable>().m_respawnTimeMinutes = 10f;
                    bush.SetActive(true);
                    return bush.GetComponent<Pickable>();
                }
                // Picked 60 minutes ago against a 10-minute respawn, this bush is expected to load
                // already regrown.
                Assert.False(Load(60).GetPicked());
                Pickable fresh = Load(5);
                Assert.True(fresh.GetPicked());
                // Once its time has passed, hovering over it lets it regrow.
                clock.m_netTime += 600.0;
                // After the 600-second step the bush is 15 minutes past picking; GetHoverText is
                // the only call made before checking that it regrew.
                fresh.GetHoverText();
                Assert.False(fresh.GetPicked());
            }
            finally
            {
                foreach (GameObject gone in bushes)
                    Object.Destroy(gone);
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
