/*
 * Checks FedoHud's cooking station tooltip. While an item is still cooking, its shown time is the
 * recorded cook time plus the time since the station's start time. Once the item is done, only the
 * recorded time is shown. Station builds a station under the test world whose ZDO holds fuel, one
 * raw meat slot at 4 s, a slot status and a start time. The station is owned by another session,
 * so the recorded time is what its owner last banked. The test installs its own ZNet, ZDOMan and
 * ObjectDB and restores them in finally.
 */
using System;
using FedoHud;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class FedoHudCookingTests
    {
        // A fuelled station owned by another player, lit since the given second, holding raw meat cooked for 4 s.
        internal static CookingStation Station(GameObject world, double litSince, int status)
        {
            ItemDrop raw = WakingScene.Prefab<ItemDrop>(world, "RawMeat"), cooked = WakingScene.Prefab<ItemDrop>(world, "CookedMeat");
            raw.m_itemData.m_shared.m_name = "Raw meat";
            GameObject stationObject = new GameObject("FedoStation");
            stationObject.transform.SetParent(world.transform);
            stationObject.AddComponent<ZNetView>();
            CookingStation station = stationObject.AddComponent<CookingStation>();
            (station.m_requireFire, station.m_useFuel, station.m_slots) = (false, true, new[] { stationObject.transform });
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked });
            ZDO zdo = stationObject.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_fuel, 5f);
            zdo.Set("slot0", "RawMeat");
            // The same key holds both the item name and the cook time, stored as different value
            // types.
            zdo.Set("slot0", 4f);
            zdo.Set("slotstatus0", status);
            // The start time is stored as ticks; lit at 90 s with the net time at 100 s gives 10 s
            // not yet banked.
            zdo.Set(ZDOVars.s_startTime, TimeSpan.FromSeconds(litSince).Ticks);
            // One more than the local session ID is another peer, so the station is not the local
            // side's.
            zdo.SetOwner(ZDOMan.GetSessionID() + 1);
            return station;
        }

        [Fact]
        public void CookingTimersShowTheLitTimeNotYetBanked()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ObjectDB items) = (ZNet.instance, ZDOMan.instance, ObjectDB.instance);
            GameObject world = new GameObject("FedoCookingWorld");
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>().m_netTime = 100.0;
                CookingStation cooking = Station(world, 90.0, 0), done = Station(world, 90.0, 2);
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { cooking.m_conversion[0].m_from.gameObject, cooking.m_conversion[0].m_to.gameObject });
                // Awake is called after the two items are added so the database indexes them.
                db.Awake();
                cooking.UpdateCooking();
                done.UpdateCooking();
                // Lit 10 s since the owner last banked: 4 s recorded shows 14 s.
                Assert.Equal("\nRaw meat 14s", CookingStationTooltip.BuildLines(cooking));
                // A done item no longer cooks, so its recorded time is shown.
                Assert.Equal("\nRaw meat 4s", CookingStationTooltip.BuildLines(done));
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ObjectDB.instance) = (net, objects, items);
            }
        }
    }
}
