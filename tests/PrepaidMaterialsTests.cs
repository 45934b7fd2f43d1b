using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class PrepaidMaterialsTests
    {
        private static ItemDrop.ItemData Item(string name, int stack, int quality = 1) =>
            new ItemDrop.ItemData { m_stack = stack, m_quality = quality, m_shared = { m_name = name, m_maxStackSize = 50 } };

        [Fact]
        public void MaterialsPaidAheadStillCountForTheActionThatPaidThem()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB previousDb = ObjectDB.instance;
            GameObject world = new GameObject("PrepaidWorld"), prefabs = new GameObject("PrepaidPrefabs");
            Player player = new GameObject("PrepaidPlayer").AddComponent<Player>(), other = new GameObject("PrepaidOther").AddComponent<Player>();
            try
            {
                prefabs.SetActive(false);
                foreach (string name in new[] { "Wood", "Bronze" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<ItemDrop>().m_itemData = Item("$item_" + name.ToLower(), 1);
                }
                ObjectDB db = world.AddComponent<ObjectDB>();
                foreach (Transform child in prefabs.transform) db.m_items.Add(child.gameObject);
                db.Awake();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                other.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.m_inventory.AddItem(Item("$item_wood", 2));
                other.m_inventory.AddItem(Item("$item_wood", 2));
                var payment = new ConfirmedMaterials.Reservation(player, new ConfirmedMaterials.Saved(), new List<ItemDrop.ItemData>());
                var costs = new[]
                {
                    new ConfirmedMaterials.Cost { Prefab = "Wood", Amount = 5 },
                    new ConfirmedMaterials.Cost { Prefab = "Bronze", Amount = 3, Quality = 2 }
                };
                Assert.Equal(2, player.m_inventory.CountItems("$item_wood"));
                using (new PrepaidMaterials.Execution(player, payment, costs, false))
                {
                    // The reserved wood and bronze count as carried, for the paying player only.
                    Assert.Equal(7, player.m_inventory.CountItems("$item_wood"));
                    Assert.Equal(3, player.m_inventory.CountItems("$item_bronze", 2));
                    Assert.Equal(0, player.m_inventory.CountItems("$item_bronze", 1));
                    Assert.Equal(2, other.m_inventory.CountItems("$item_wood"));
                }
                Assert.Equal(2, player.m_inventory.CountItems("$item_wood"));
            }
            finally
            {
                ObjectDB.instance = previousDb;
                foreach (GameObject gone in new[] { world, prefabs, player.gameObject, other.gameObject }) Object.Destroy(gone);
            }
        }
    }
}
