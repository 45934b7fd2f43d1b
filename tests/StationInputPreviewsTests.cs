/*
 * Checks that a cooking station's hover text offers the raw meat to cook, together with a stock
 * count that adds the player's bag to nearby chests. Meats builds an item database holding raw and
 * cooked meat. It is internal static so other station tests can reuse it. The hover text is
 * refreshed with a delay, so the test sleeps before reading the new count. The ZDOMan, local
 * player and item database globals are restored in the finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StationInputPreviewsTests
    {
        // The world's item database with raw and cooked meat, their prefabs held inactive.
        internal static ObjectDB Meats(GameObject world, GameObject prefabs, out ItemDrop raw, out ItemDrop cooked)
        {
            // Food makes one prefab under the given holder, with the name "$item_" plus the
            // lowercased prefab name and a stack size of 20; for example "RawMeat" becomes
            // "$item_rawmeat".
            ItemDrop Food(string name)
            {
                GameObject prefab = new GameObject(name);
                prefab.transform.SetParent(prefabs.transform);
                ItemDrop drop = prefab.AddComponent<ItemDrop>();
                (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize) = ("$item_" + name.ToLower(), 20);
                return drop;
            }
            (raw, cooked) = (Food("RawMeat"), Food("CookedMeat"));
            ObjectDB db = world.AddComponent<ObjectDB>();
            db.m_items.AddRange(new[] { raw.gameObject, cooked.gameObject });
            // Awake is called again after the prefabs are listed so that the database's lookups
            // include both meats.
            db.Awake();
            return db;
        }

        [Fact]
        public void ACookingStationsHoverNamesTheFoodToAddWithTheStockInTheBagAndNearbyChests()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local, ObjectDB items) = (ZDOMan.instance, Player.m_localPlayer, ObjectDB.instance);
            GameObject world = new GameObject("HoverWorld"), prefabs = new GameObject("HoverPrefabs"), stationBody = new GameObject("piece_cookingstation"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                prefabs.SetActive(false);
                ObjectDB db = Meats(world, prefabs, out ItemDrop raw, out ItemDrop cooked);
                // Each call clones the raw meat data, so the bag and the chest hold separate
                // stacks of the given count, tied to the raw meat prefab.
                ItemDrop.ItemData Stack(int count)
                {
                    ItemDrop.ItemData item = raw.m_itemData.Clone();
                    (item.m_stack, item.m_dropPrefab) = (count, raw.gameObject);
                    return item;
                }
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.Load(new ZPackage(new byte[4]));
                stationBody.AddComponent<ZNetView>();
                CookingStation station = stationBody.AddComponent<CookingStation>();
                // The station is set not to need a fire, with one slot parented under it, and a
                // single conversion from raw to cooked meat.
                station.m_requireFire = false;
                station.m_slots = new[] { new GameObject("CookSlot").transform };
                station.m_slots[0].SetParent(stationBody.transform);
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked });
                chestBody.AddComponent<ZNetView>();
                chestBody.AddComponent<Container>().GetInventory().AddItem(Stack(5));
                // The use key would take raw meat from the chest; the stock counts bag and chests.
                Assert.Contains("] Cook item: $item_rawmeat (5)", station.GetHoverText());
                // Two more in the bag raise the stock from the chest's 5 to 5 + 2 = 7.
                player.m_inventory.AddItem(Stack(2));
                System.Threading.Thread.Sleep(300); // the hover is refreshed a moment later
                Assert.Contains("] Cook item: $item_rawmeat (7)", station.GetHoverText());
            }
            finally
            {
                // The four test objects are destroyed before the saved globals are put back.
                foreach (GameObject gone in new[] { world, prefabs, stationBody, chestBody })
                    Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer, ObjectDB.instance) = (objects, local, items);
            }
        }
    }
}
