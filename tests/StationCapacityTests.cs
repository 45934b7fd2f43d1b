/*
 * Checks that shift-using a fire pit pulls wood from a nearby chest only while the fire has room.
 * A fire at the level the test treats as full takes nothing, and one below it takes a single log.
 * The test swaps in its own ZDOMan, router, scene, item database and local player, saving the old
 * globals first. An inner finally releases the shift key and puts the item database back, and the
 * outer finally restores the rest, so a failed assertion still leaves them as they were.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StationCapacityTests
    {
        [Fact]
        public void FillingAFullFireFromChestsTakesNothingWhileAFireWithRoomIsFilled()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local, ZNetScene scene, ZRoutedRpc routes) = (ZDOMan.instance, Player.m_localPlayer, ZNetScene.instance, ZRoutedRpc.instance);
            GameObject body = new GameObject("FirePlayer"), prefabs = new GameObject("FirePrefabs"), fireBody = new GameObject("fire_pit"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                // Building these replaces the global ZDOMan and ZRoutedRpc instances, which is why
                // the outer finally assigns the saved ones back.
                new ZDOMan(64);
                new ZRoutedRpc(false);
                // The prefab holder is inactive, so components added under it do not wake on their
                // own; that is why the database's Awake is called by hand below, after the wood
                // prefab has been listed.
                prefabs.SetActive(false);
                body.AddComponent<ZNetScene>();
                GameObject woodPrefab = new GameObject("Wood");
                woodPrefab.transform.SetParent(prefabs.transform);
                ItemDrop wood = woodPrefab.AddComponent<ItemDrop>();
                (wood.m_itemData.m_shared.m_name, wood.m_itemData.m_shared.m_maxStackSize) = ("$item_wood", 50);
                GameObject database = new GameObject("FireObjects");
                database.transform.SetParent(prefabs.transform);
                ObjectDB previousObjects = ObjectDB.instance;
                ObjectDB db = database.AddComponent<ObjectDB>();
                db.m_items.Add(woodPrefab);
                db.Awake();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                chestBody.AddComponent<ZNetView>();
                Inventory chest = chestBody.AddComponent<Container>().GetInventory();
                ItemDrop.ItemData stack = wood.m_itemData.Clone();
                (stack.m_stack, stack.m_dropPrefab) = (10, woodPrefab);
                chest.AddItem(stack);
                fireBody.AddComponent<ZNetView>();
                Fireplace fire = fireBody.AddComponent<Fireplace>();
                fire.m_fuelItem = wood;
                ZDO zdo = fireBody.GetComponent<ZNetView>().GetZDO();
                // Left shift stays held for both interactions below; it is released in the inner
                // finally even if an assertion fails.
                Input.Held.Add(KeyCode.LeftShift);
                try
                {
                    // At 10 fuel the fire counts as full, so the use is refused and all 10 logs
                    // stay in the chest.
                    zdo.Set(ZDOVars.s_fuel, 10f);
                    Assert.False(fire.Interact(player, false, false));
                    Assert.Equal(10, chest.CountItems("$item_wood"));
                    // At 5 fuel there is room: exactly one log moves, leaving 9 in the chest and
                    // the fuel at 5 + 1 = 6.
                    zdo.Set(ZDOVars.s_fuel, 5f);
                    Assert.True(fire.Interact(player, false, false));
                    Assert.Equal((9, 6f), (chest.CountItems("$item_wood"), zdo.GetFloat(ZDOVars.s_fuel)));
                }
                finally
                {
                    Input.Held.Remove(KeyCode.LeftShift);
                    ObjectDB.instance = previousObjects;
                }
            }
            finally
            {
                // All four test objects are destroyed before the four saved globals are restored
                // in one tuple assignment.
                foreach (GameObject gone in new[] { body, prefabs, fireBody, chestBody })
                    Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer, ZNetScene.instance, ZRoutedRpc.instance) = (objects, local, scene, routes);
            }
        }
    }
}
