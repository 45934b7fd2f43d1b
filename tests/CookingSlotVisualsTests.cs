/*
 * Checks that CookingStation.SetSlotVisual keeps only the visual for the item now in the slot. A
 * change of item replaces the child, the same item keeps its child object, and an empty name
 * removes it.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CookingSlotVisualsTests
    {
        [Fact]
        public void ASlotShowsOnlyItsCurrentItem()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            GameObject world = new GameObject("CookWorld"), raw = new GameObject("RawMeat"), cooked = new GameObject("CookedMeat");
            GameObject stationObject = new GameObject("CookStation"), slot = new GameObject("CookSlot");
            try
            {
                ObjectDB db = world.AddComponent<ObjectDB>();
                db.m_items.AddRange(new[] { raw, cooked });
                // Awake runs again after the items are added, so the database can find RawMeat and
                // CookedMeat.
                db.Awake();
                stationObject.AddComponent<ZNetView>();
                CookingStation station = stationObject.AddComponent<CookingStation>();
                station.m_slots = new[] { slot.transform };
                station.SetSlotVisual(0, "RawMeat");
                // The raw meat turns cooked: the old visual goes at once and the new one shows.
                station.SetSlotVisual(0, "CookedMeat");
                // A count of 1 straight after the call means the raw visual left the slot within
                // that call.
                Assert.Equal(1, slot.transform.childCount);
                Assert.Equal("CookedMeat", slot.transform.GetChild(0).name);
                // The same item again keeps its visual; an emptied slot shows nothing.
                Transform shown = slot.transform.GetChild(0);
                station.SetSlotVisual(0, "CookedMeat");
                // The same item keeps the very same child object.
                Assert.Same(shown, slot.transform.GetChild(0));
                station.SetSlotVisual(0, "");
                Assert.Equal(0, slot.transform.childCount);
            }
            finally
            {
                // ObjectDB.instance was replaced by this test's database and is restored here.
                ObjectDB.instance = objects;
                foreach (GameObject gone in new[] { world, raw, cooked, stationObject, slot })
                    Object.Destroy(gone);
            }
        }
    }
}
