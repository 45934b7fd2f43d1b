/*
 * Builds a small networked world with an ArmorStand. It checks that using the stand's slot while
 * Left Alt is held swaps accessories: the trinket kept on the stand is worn and the worn belt goes
 * onto the stand. A second use swaps them back. A plain use, without the key, returns false and
 * leaves the belt worn. Holding the key is simulated by adding LeftAlt to Input.Held. Input.Held
 * is cleared in the finally block, where every saved singleton and the local player are also
 * restored.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class ArmorStandSwapTests
    {
        [Fact]
        public void LeftAltUseSwapsWornAccessoriesWithTheStands()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ObjectDB items, Game game, Player local) =
                (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("SwapWorld"), prefabs = new GameObject("SwapPrefabs"), standObject = new GameObject("SwapStand");
            Player player = new GameObject("SwapPlayer").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                world.AddComponent<Game>();
                ObjectDB db = world.AddComponent<ObjectDB>();
                prefabs.SetActive(false);
                // Makes a prefab under the inactive parent, registers it with ObjectDB and puts
                // one clone of its item in the inventory. ObjectDB.Awake is called only after both
                // items exist, so it can take both prefabs in.
                ItemDrop.ItemData Carried(string name, ItemDrop.ItemData.ItemType type)
                {
                    GameObject prefab = new GameObject(name);
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name, m_itemType = type, m_maxStackSize = 1 };
                    db.m_items.Add(prefab);
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    (item.m_dropPrefab, item.m_stack) = (prefab, 1);
                    player.m_inventory.AddItem(item);
                    return item;
                }
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                ItemDrop.ItemData belt = Carried("BeltStrength", ItemDrop.ItemData.ItemType.Utility), ring = Carried("TrinketRing", ItemDrop.ItemData.ItemType.Trinket);
                db.Awake();
                standObject.AddComponent<ZNetView>();
                Switch slot = new GameObject("SwapSlot").AddComponent<Switch>();
                slot.transform.SetParent(standObject.transform);
                ArmorStand stand = standObject.AddComponent<ArmorStand>();
                (stand.m_dropSpawnPoint, stand.m_slots) = (standObject.transform, new() { new ArmorStand.ArmorStandSlot { m_switch = slot } });
                // The ring hangs on the stand; the player wears the belt.
                Assert.True(stand.UseItem(slot, player, ring));
                player.EquipItem(belt);
                // A plain use does not swap.
                Assert.False(slot.Interact(player, false, false));
                Assert.True(player.IsItemEquiped(belt));
                // Left Alt + use: the belt goes onto the stand, the ring is worn.
                Input.Held.Add(KeyCode.LeftAlt);
                Assert.True(slot.Interact(player, false, false));
                // Single asserts exactly one carried item after the swap: the ring came back and
                // the belt went onto the stand.
                ItemDrop.ItemData worn = player.m_inventory.GetAllItems().Single();
                Assert.Equal(("$item_TrinketRing", true), (worn.m_shared.m_name, player.IsItemEquiped(worn)));
                // And back again.
                Assert.True(slot.Interact(player, false, false));
                worn = player.m_inventory.GetAllItems().Single();
                Assert.Equal(("$item_BeltStrength", true), (worn.m_shared.m_name, player.IsItemEquiped(worn)));
            }
            finally
            {
                // LeftAlt is removed here even when an assertion fails, so later tests do not see
                // it held.
                Input.Held.Clear();
                foreach (GameObject gone in new[] { world, prefabs, standObject, player.gameObject })
                    Object.Destroy(gone);
                (ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance, Game.instance, Player.m_localPlayer) = (scene, objects, routes, items, game, local);
            }
        }
    }
}
