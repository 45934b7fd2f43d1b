/*
 * Sets up a minimal networked world and an ArmorStand with one slot. The world has ZDOMan,
 * ZRoutedRpc, ZNetScene, Game, and ObjectDB with two item prefabs. The test checks how the stand
 * handles a belt and a trinket that its slot cannot hang. UseItem keeps one of each and refuses a
 * second belt. Called with no item, it drops all it keeps at the stand. Destroying a stand that
 * still keeps a belt also drops it. Each replaced singleton and the local player are saved first
 * and restored in the finally block, and spawned drops are destroyed.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class ArmorStandStorageTests
    {
        [Fact]
        public void AStandKeepsOneBeltAndOneTrinketAndDropsThemWhenEmptied()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ObjectDB items, Game game, Player local) =
                (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("StandWorld"), prefabs = new GameObject("StandPrefabs"), standObject = new GameObject("StandArmor");
            Player player = new GameObject("StandPlayer").AddComponent<Player>();
            try
            {
                // The new ZDOMan and ZRoutedRpc are not kept in variables. The finally block
                // restores ZDOMan.instance and ZRoutedRpc.instance, which these constructions
                // replace.
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                world.AddComponent<Game>();
                ObjectDB db = world.AddComponent<ObjectDB>();
                // Prefabs are parented under this inactive object, so their own components do not
                // wake while they sit in the scene.
                prefabs.SetActive(false);
                GameObject Prefab(string name, ItemDrop.ItemData.ItemType type)
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<Rigidbody>();
                    prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name, m_itemType = type, m_maxStackSize = 1 };
                    db.m_items.Add(prefab);
                    return prefab;
                }
                GameObject belt = Prefab("BeltStrength", ItemDrop.ItemData.ItemType.Utility), ring = Prefab("TrinketRing", ItemDrop.ItemData.ItemType.Trinket);
                // ObjectDB woke when it was added, before either prefab existed. Calling Awake
                // again after both are in m_items lets it take them in.
                db.Awake();
                // Each carried item is a clone of the prefab's item with m_dropPrefab pointing
                // back at the prefab. The drops checked later appear as clones of these prefabs.
                ItemDrop.ItemData Carried(GameObject prefab)
                {
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    (item.m_dropPrefab, item.m_stack) = (prefab, 1);
                    player.m_inventory.AddItem(item);
                    return item;
                }
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                standObject.AddComponent<ZNetView>();
                Switch slot = new GameObject("StandSlot").AddComponent<Switch>();
                slot.transform.SetParent(standObject.transform);
                ArmorStand stand = standObject.AddComponent<ArmorStand>();
                (stand.m_dropSpawnPoint, stand.m_slots) = (standObject.transform, new() { new ArmorStand.ArmorStandSlot { m_switch = slot } });

                // A belt and a ring, which no slot of the stand can hang, are kept on it; a second belt is refused.
                ItemDrop.ItemData firstBelt = Carried(belt), secondBelt = Carried(belt), trinket = Carried(ring);
                Assert.True(stand.UseItem(slot, player, firstBelt));
                Assert.True(stand.UseItem(slot, player, trinket));
                Assert.False(stand.UseItem(slot, player, secondBelt));
                // Only the refused belt remains, so keeping the first belt and the trinket took
                // both out of the inventory.
                Assert.Equal(new[] { secondBelt }, player.m_inventory.GetAllItems());
                // Taking from the emptied stand drops both where it stands.
                Assert.True(stand.UseItem(slot, player, null));
                // FindObjectsByType without a sort mode gives no set order, so names are sorted.
                // Only names ending in (Clone) are kept, which leaves out the prefabs.
                Assert.Equal(new[] { "BeltStrength(Clone)", "TrinketRing(Clone)" },
                    Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(drop => drop.name).Where(name => name.EndsWith("(Clone)")).OrderBy(name => name));
                // Destroying a stand that keeps a belt drops it too.
                foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (drop.name.EndsWith("(Clone)")) Object.Destroy(drop.gameObject);
                // A belt can be kept again because emptying the stand freed its belt place.
                Assert.True(stand.UseItem(slot, player, secondBelt));
                stand.OnDestroyed();
                Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), drop => drop.name == "BeltStrength(Clone)");
            }
            finally
            {
                foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) if (drop.name.EndsWith("(Clone)")) Object.Destroy(drop.gameObject);
                foreach (GameObject gone in new[] { world, prefabs, standObject, player.gameObject })
                    Object.Destroy(gone);
                (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance, Game.instance, Player.m_localPlayer) = (scene, objects, routes, items, game, local);
            }
        }
    }
}
