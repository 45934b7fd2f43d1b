/*
 * Checks that an area harvest of a beehive puts its honey in the collector's inventory, while a
 * plain harvest and a hive of another name drop it on the ground. Each Harvest call builds a fresh
 * hive and a fresh inventory, counts honey in the bag and on the ground, then destroys the hive
 * and the dropped honey so the next call starts from zero.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BulkHoneyTests
    {
        [Fact]
        public void AreaHarvestPutsHoneyInTheCollectorsInventory()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("HoneyWorld"), prefabs = new GameObject("HoneyPrefabs"), hero = new GameObject("HoneyHero");
            // The honey prefab is parented here, so while this stays inactive the prefab never
            // wakes as a live object.
            prefabs.SetActive(false);
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                GameObject jar = new GameObject("Honey", typeof(ZNetView));
                jar.transform.SetParent(prefabs.transform);
                ItemDrop honey = jar.AddComponent<ItemDrop>();
                honey.m_itemData.m_shared.m_name = "$item_honey";
                honey.m_itemData.m_shared.m_maxStackSize = 50;
                Player player = hero.AddComponent<Player>();
                Player.m_localPlayer = player;
                // Spawned copies get "(Clone)" added to the prefab name, so this sums only dropped
                // honey stacks.
                int OnGround() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(item => item.name == "Honey(Clone)").Sum(item => item.m_itemData.m_stack);
                (int carried, int ground) Harvest(string hiveName, bool area)
                {
                    GameObject piece = new GameObject(hiveName, typeof(ZNetView));
                    Beehive hive = piece.AddComponent<Beehive>();
                    hive.m_honeyItem = honey;
                    // Level 3 means the hive holds three honey.
                    piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
                    player.m_inventory = new Inventory("Inventory", null, 8, 4);
                    Assert.True(hive.Interact(player, false, area));
                    for (int frame = 0; frame < 3; frame++) Frames.Step();
                    Object.Destroy(piece);
                    (int, int) result = (player.m_inventory.CountItems("$item_honey"), OnGround());
                    foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(item => item.name == "Honey(Clone)"))
                        Object.Destroy(item.gameObject);
                    return result;
                }
                // An area harvest hands the honey to the collector; a plain one leaves it by the hive.
                Assert.Equal((3, 0), Harvest("piece_beehive", true));
                Assert.Equal((0, 3), Harvest("piece_beehive", false));
                // Hives the harvest does not know keep the game's way.
                Assert.Equal((0, 3), Harvest("piece_wasphive", true));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, prefabs, hero }) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
            }
        }
    }
}
