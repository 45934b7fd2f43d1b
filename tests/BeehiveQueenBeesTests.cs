/*
 * Checks that emptying a full Beehive spawns a QueenBee item only when the hive's object name is
 * in the BeehivePrefabs config list. Queens builds a hive with the given name, sets its ZDO honey
 * level to m_maxHoney and interacts with it. It then counts the QueenBee clones in the scene and
 * destroys every clone, so the next call starts from zero. The config value and the network
 * singletons are restored in finally.
 */
using System.Linq;
using BetterBeehives.Data;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BeehiveQueenBeesTests
    {
        [Fact]
        public void OnlyListedHivesGiveQueenBees()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ObjectDB items) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance);
            string listed = ConfigManager.BeehivePrefabs.Value;
            GameObject world = new GameObject("QueenWorld");
            // The world is kept inactive so its components do not wake before the ObjectDB holds
            // both prefabs.
            world.SetActive(false);
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                ObjectDB db = world.AddComponent<ObjectDB>();
                ItemDrop honey = WakingScene.Prefab<ItemDrop>(world, "QueenHoney");
                db.m_items.AddRange(new[] { honey.gameObject, WakingScene.Prefab<ItemDrop>(world, "QueenBee").gameObject });
                world.SetActive(true);
                int Queens(string hiveName)
                {
                    GameObject piece = new GameObject(hiveName);
                    piece.AddComponent<ZNetView>();
                    Beehive hive = piece.AddComponent<Beehive>();
                    hive.m_honeyItem = honey;
                    // Setting the level to m_maxHoney makes the hive full, so Interact has honey
                    // to give.
                    piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, hive.m_maxHoney);
                    hive.Interact(null, false, false);
                    Object.Destroy(piece);
                    ItemDrop[] queens = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(item => item.name == "QueenBee(Clone)").ToArray();
                    // Every clone is destroyed, honey included, so no count carries over into the
                    // next call.
                    foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(item => item.name.EndsWith("(Clone)")))
                        Object.Destroy(item.gameObject);
                    return queens.Length;
                }
                ConfigManager.BeehivePrefabs.Value = "Beehive";
                // With the list holding only "Beehive", QueenStoneHive gives no queen even though
                // it carries a Beehive component.
                Assert.Equal((1, 0), (Queens("Beehive"), Queens("QueenStoneHive")));
                // Entries are trimmed and matched whatever their case.
                ConfigManager.BeehivePrefabs.Value = "Beehive, queenstonehive";
                Assert.Equal(1, Queens("QueenStoneHive"));
                // An empty list lets no hive give a queen.
                ConfigManager.BeehivePrefabs.Value = "";
                Assert.Equal(0, Queens("Beehive"));
            }
            finally
            {
                // The config value is restored because it is shared across the plugin and the
                // other tests.
                ConfigManager.BeehivePrefabs.Value = listed;
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance) = (net, scene, objects, routes, items);
            }
        }
    }
}
