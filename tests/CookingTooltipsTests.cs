/*
 * Checks that a cooking station's hover text shows each slot's projected cooking time, even on
 * another player's station. It also checks that a station whose done-item label is empty gets
 * "Take item" when it wakes.
 */
using BetterUI.Patches;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CookingTooltipsTests
    {
        [Fact]
        public void EveryPlayerSeesTheProjectedCookingTime()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ObjectDB items) = (ZNet.instance, ZDOMan.instance, ObjectDB.instance);
            GameObject world = new GameObject("CookingTooltipWorld");
            try
            {
                new ZDOMan(64);
                // Network time is 100, and the station's last banking was at 90.
                world.AddComponent<ZNet>().m_netTime = 100.0;
                // Another player's station, lit for 10 s since it last banked 4 s of cooking.
                CookingStation station = FedoHudCookingTests.Station(world, 90.0, 0);
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { station.m_conversion[0].m_from.gameObject, station.m_conversion[0].m_to.gameObject });
                db.Awake();
                // UpdateCooking runs after the database knows the raw and cooked prefabs.
                station.UpdateCooking();
                string tooltip = "Cooking station";
                HoverText.PatchCookingStation(station, ref tooltip);
                // 4 banked seconds plus the 100 − 90 = 10 lit seconds gives 14s.
                Assert.Equal("Cooking station\nRawMeat: 14s", tooltip);
                // A station with no label for its done items gets one when it wakes.
                Assert.Equal("$piece_cstand_ready", station.m_fullyCookedTooltip);
                GameObject bare = new GameObject("CookingTooltipBare");
                // Parenting to world lets the single Destroy in finally remove this object too.
                bare.transform.SetParent(world.transform);
                bare.AddComponent<ZNetView>();
                // The object is kept inactive while its label is emptied, before it wakes.
                bare.SetActive(false);
                CookingStation unlabelled = bare.AddComponent<CookingStation>();
                unlabelled.m_fullyCookedTooltip = "";
                bare.SetActive(true);
                unlabelled.Awake();
                Assert.Equal("Take item", unlabelled.m_fullyCookedTooltip);
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ObjectDB.instance) = (net, objects, items);
            }
        }
    }
}
