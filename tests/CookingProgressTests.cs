/*
 * Checks that a cooking station writes a slot's cook time only once the item is due, and then
 * credits all the lit time at once. A fuelled station that needs no fire cooks a raw item with a
 * 10 s cook time. The test advances network time by hand and steps frames just over a second long.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CookingProgressTests
    {
        [Fact]
        public void AStationCooksOnlyWhenDueAndCreditsTheLitTime()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ObjectDB items) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance);
            // The session id is static; it is put back in finally through reflection on its
            // private field.
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("CookPaceWorld"), raw = new GameObject("RawPaceMeat"), cooked = new GameObject("CookedPaceMeat");
            GameObject stationObject = new GameObject("CookPaceStation"), slot = new GameObject("CookPaceSlot");
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                ZNet znet = world.AddComponent<ZNet>();
                // Network time starts at 1000 and moves only in the whole seconds added below.
                znet.m_netTime = 1000;
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { raw, cooked });
                db.Awake();
                ZNetView view = stationObject.AddComponent<ZNetView>();
                // Fuel is written to the station's ZDO before the station exists, so it has fuel
                // from the start.
                view.GetZDO().Set(ZDOVars.s_fuel, 5f);
                // The object is kept inactive so the station's fields are set before it wakes.
                stationObject.SetActive(false);
                CookingStation station = stationObject.AddComponent<CookingStation>();
                (station.m_slots, station.m_requireFire, station.m_useFuel, station.m_useFueldWhileEmpty) = (new[] { slot.transform }, false, true, true);
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw.AddComponent<ItemDrop>(), m_to = cooked.AddComponent<ItemDrop>(), m_cookTime = 10f });
                stationObject.SetActive(true);
                Frames.Step(0.1f);
                // The raw item goes in through the RPC.
                view.InvokeRPC("RPC_AddItem", "RawPaceMeat", false);
                // Four lit seconds later the meat is not yet due: nothing is written.
                znet.m_netTime += 4;
                Frames.Step(1.01f);
                station.GetSlot(0, out string name, out float time, out int _);
                // 4 seconds is short of the 10 s cook time, so the slot still holds the raw item
                // with a time of 0.
                Assert.Equal(("RawPaceMeat", 0f), (name, time));
                // Eleven lit seconds pass its cook time: the step banks them all at once.
                znet.m_netTime += 7;
                // 4 + 7 = 11 seconds is past the 10 s cook time.
                Frames.Step(1.01f);
                station.GetSlot(0, out name, out time, out int status);
                Assert.Equal(("CookedPaceMeat", 1), (name, status));
                // The whole 11 s is banked in one step; the range allows for float error.
                Assert.InRange(time, 10.9f, 11.1f);
            }
            finally
            {
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance) = (net, scene, objects, routes, items);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, raw, cooked, stationObject, slot })
                    Object.Destroy(gone);
            }
        }
    }
}
