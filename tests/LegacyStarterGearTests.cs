/*
 * Checks that items saved under the old None_ prefab names come back under the Meadows_ names,
 * both in a saved player inventory and in a world object's stored prefab hash. The prefab holder
 * and the database start inactive, so components added to them don't run Awake until the database
 * is filled, and the finally block restores the previous ObjectDB singleton.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class LegacyStarterGearTests
    {
        [Fact]
        public void SavedLegacyStarterIdsLoadAsMeadowsGear()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB previous = ObjectDB.instance;
            GameObject prefabs = new GameObject("StarterGearPrefabs"), db = new GameObject("StarterGearDB");
            // Inactive parents keep Awake from running on the prefabs and the database before they
            // are set up.
            prefabs.SetActive(false);
            db.SetActive(false);
            try
            {
                // The database holds today's Meadows item and an ordinary item; the old None item is gone.
                ObjectDB items = db.AddComponent<ObjectDB>();
                foreach (string name in new[] { "Meadows_Rare_Unidentified", "Wood" })
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<ItemDrop>();
                    items.m_items.Add(prefab);
                }
                // Activating the object runs ObjectDB.Awake with both the Meadows item and Wood
                // already in m_items.
                db.SetActive(true);

                // A character saved with the old starter item and some wood.
                Inventory saved = new Inventory("Inventory", null, 8, 4);
                // The None_ prefab has no entry in the database, so only loading can turn it into
                // the Meadows item, and Wood shows that ordinary names pass through unchanged.
                foreach (string name in new[] { "None_Rare_Unidentified", "Wood" })
                {
                    GameObject old = new GameObject(name);
                    old.transform.SetParent(prefabs.transform);
                    saved.AddItem(new ItemDrop.ItemData { m_dropPrefab = old });
                }
                ZPackage package = new ZPackage();
                saved.Save(package);

                Inventory loaded = new Inventory("Inventory", null, 8, 4);
                // The inventory goes through a real save and a fresh load from the bytes, so any
                // renaming has to happen on load.
                loaded.Load(new ZPackage(package.GetArray()));
                Assert.Equal(new[] { "Meadows_Rare_Unidentified", "Wood" }, loaded.GetAllItems().ConvertAll(item => item.m_dropPrefab.name));

                // A world object saved with the old prefab id loads with the Meadows one.
                ZDO worldItem = new ZDO();
                worldItem.SetPrefab("None_Epic_Unidentified".GetStableHashCode());
                ZPackage world = new ZPackage();
                world.Write(ZDOID.None);
                world.Write(0L);
                worldItem.Serialize(world);
                // Loading back into the same ZDO must replace the old prefab hash, and stable
                // hashes are compared, not names.
                worldItem.Load(new ZPackage(world.GetArray()), 0);
                Assert.Equal("Meadows_Epic_Unidentified".GetStableHashCode(), worldItem.GetPrefab());
            }
            finally
            {
                ObjectDB.instance = previous;
                Object.Destroy(db);
                Object.Destroy(prefabs);
            }
        }
    }
}
