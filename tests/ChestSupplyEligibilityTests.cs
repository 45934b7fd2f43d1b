/*
 * Checks cooking from a nearby chest while the bag is empty. Using a cooking station takes one of
 * five raw meat from the chest into slot 0 and records the item in
 * CookingStationFindCookableItemPatch. Once the chest is marked in use, the recorded item is
 * refused, slot 1 stays empty, the record is dropped and four meat remain. Many game singletons
 * and the ZDOMan session id are swapped, and all are put back in finally.
 */
using AzuCraftyBoxes.Patches;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestSupplyEligibilityTests
    {
        [Fact]
        public void FoodFromAChestIsCookedOnlyWhileThatChestStillSupplies()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local, ObjectDB items) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer, ObjectDB.instance);
            // The static session id is saved here so that finally can write it back through
            // Traverse.
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("SupplyWorld"), prefabs = new GameObject("SupplyPrefabs"), stationBody = new GameObject("piece_cookingstation"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                world.AddComponent<ZNet>();
                prefabs.SetActive(false);
                ObjectDB db = StationInputPreviewsTests.Meats(world, prefabs, out ItemDrop raw, out ItemDrop cooked);
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.Load(new ZPackage(new byte[4]));
                stationBody.AddComponent<ZNetView>();
                CookingStation station = stationBody.AddComponent<CookingStation>();
                // Fire is not required, so no fire source is needed near the station.
                station.m_requireFire = false;
                // Two slots: slot 0 takes the first cook, and slot 1 shows whether the refused
                // item got in.
                station.m_slots = new[] { new GameObject("SupplySlot0").transform, new GameObject("SupplySlot1").transform };
                foreach (Transform slot in station.m_slots) slot.SetParent(stationBody.transform);
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked });
                chestBody.AddComponent<ZNetView>();
                Container chest = chestBody.AddComponent<Container>();
                // A clone of the raw meat prefab's item, with a stack of 5 and its drop prefab set
                // to that prefab.
                ItemDrop.ItemData meat = raw.m_itemData.Clone();
                (meat.m_stack, meat.m_dropPrefab) = (5, raw.gameObject);
                chest.GetInventory().AddItem(meat);

                // With nothing in the bag, the use key cooks raw meat from the chest in range.
                Assert.True(station.OnInteract(player));
                station.GetSlot(0, out string first, out float _, out int _);
                Assert.Equal("RawMeat", first);
                // One of the five was used, leaving 4.
                Assert.Equal(4, chest.GetInventory().CountItems("$item_rawmeat"));
                ItemDrop.ItemData recorded = CookingStationFindCookableItemPatch.Item;
                Assert.NotNull(recorded);

                // Someone else opens the chest: its in-use change clears the cached supply, so the
                // meat recorded from it is refused and the record is dropped.
                chest.SetInUse(true);
                Assert.False(station.OnUseItem(player, recorded));
                station.GetSlot(1, out string second, out float _, out int _);
                // An empty slot may read as null or "", so both count as empty here.
                Assert.Equal("", second ?? "");
                Assert.Null(CookingStationFindCookableItemPatch.Item);
                Assert.Equal(4, chest.GetInventory().CountItems("$item_rawmeat"));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, prefabs, stationBody, chestBody })
                    Object.Destroy(gone);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer, ObjectDB.instance) = (net, scene, objects, routes, local, items);
                // The session id and the static patch record are reset so that a later run starts
                // without this item or source.
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (CookingStationFindCookableItemPatch.Item, CookingStationFindCookableItemPatch.Source) = (null, null);
            }
        }
    }
}
