/*
 * Checks the lines FedoHud's cooking-station tooltip builds for a station that the shared helper
 * sets up with one raw meat cooking. Without an item database the item shows under its prefab
 * name; once a database lists the prefab, it shows under the database's name. The station's own
 * hover text must leave the timer to that tooltip. The ZNet, ZDOMan and ObjectDB globals are saved
 * first and restored in the finally.
 */
using FedoHud;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StationInputFedoTests
    {
        [Fact]
        public void CookingTimersNameTheItemsAsThePlayerKnowsThem()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ObjectDB items) = (ZNet.instance, ZDOMan.instance, ObjectDB.instance);
            GameObject world = new GameObject("FedoInputWorld");
            try
            {
                new ZDOMan(64);
                // The net time is set to the same 100 s passed to the station helper; the 4 s left
                // that the lines show comes from that helper's setup.
                world.AddComponent<ZNet>().m_netTime = 100.0;
                CookingStation station = FedoHudCookingTests.Station(world, 100.0, 0);
                // FedoHud's own line on the station stands aside for the station preview, which shows its timers.
                Assert.DoesNotContain("4s", station.GetHoverText());
                // Without an item database the prefab name is shown.
                ObjectDB.instance = null;
                Assert.Equal("\nRawMeat 4s", CookingStationTooltip.BuildLines(station));
                // Listing the raw meat's prefab and waking the database lets BuildLines look the
                // item up, turning "RawMeat" into "Raw meat".
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.Add(station.m_conversion[0].m_from.gameObject);
                db.Awake();
                Assert.Equal("\nRaw meat 4s", CookingStationTooltip.BuildLines(station));
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZDOMan.instance, ObjectDB.instance) = (net, objects, items);
            }
        }
    }
}
