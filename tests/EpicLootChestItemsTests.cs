/*
 * Checks that EpicLoot's roll on chest load touches only items no inventory pass has handled. An
 * ObjectDB holding one sword prefab is set up first, and the previous instance is restored
 * afterwards. A magic sword that went through a bag's save and load keeps its MagicItem object
 * when a chest holding it loads. A copy added straight to the chest gets a new MagicItem on the
 * first container load and keeps that one on the next. Reference identity (Assert.Same / NotSame)
 * is how a roll is detected.
 */
using EpicLoot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootChestItemsTests
    {
        [Fact]
        public void ChestPassRollsOnlyItemsNoInventoryPassHasSeen()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB previous = ObjectDB.instance;
            GameObject db = new GameObject("ChestItemsDB"), chest = new GameObject("ChestItemsChest");
            // The database object stays inactive until its item list holds the sword, and is
            // switched on only at that point.
            db.SetActive(false);
            try
            {
                GameObject prefab = new GameObject("ChestItemsSword");
                prefab.transform.SetParent(db.transform);
                prefab.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
                db.AddComponent<ObjectDB>().m_items.Add(prefab);
                db.SetActive(true);
                ZNetView.m_initZDO = new ZDO();
                chest.AddComponent<ZNetView>();
                Container container = chest.AddComponent<Container>();

                // A magic sword saved in a bag goes through EpicLoot's inventory pass when the bag loads.
                ItemDrop.ItemData fresh = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                fresh.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic });
                Inventory bag = new Inventory("Bag", null, 4, 2);
                bag.AddItem(fresh);
                ZPackage package = new ZPackage();
                bag.Save(package);
                // Loading from a copy of the saved bytes is what sends the item through the bag's
                // inventory pass.
                bag.Load(new ZPackage(package.GetArray()));
                ItemDrop.ItemData loaded = bag.GetAllItems()[0];
                bag.RemoveItem(loaded);

                // Moved into a chest, it is not rolled again when the chest loads.
                container.GetInventory().AddItem(loaded);
                // The object captured here is compared by reference, so any re-roll that builds a
                // new MagicItem would fail the assertion.
                MagicItem magic = loaded.GetMagicItem();
                container.Load();
                Assert.Same(magic, loaded.GetMagicItem());

                // A chest that also holds an item no pass has seen is rolled once.
                container.GetInventory().AddItem(fresh);
                magic = fresh.GetMagicItem();
                container.Load();
                // A different object shows that this load rolled the item that had not been
                // through a pass.
                Assert.NotSame(magic, fresh.GetMagicItem());
                magic = fresh.GetMagicItem();
                // The second load must leave it alone: the roll happens once per item.
                container.Load();
                Assert.Same(magic, fresh.GetMagicItem());
            }
            finally
            {
                // The singleton is restored before the objects are destroyed.
                ObjectDB.instance = previous;
                Object.Destroy(chest);
                Object.Destroy(db);
            }
        }
    }
}
