/*
 * Checks that Player.AutoPickup stops taking items once the next one would go over the carry
 * limit. Each PickUp call sets the limit, spawns three 100-weight ItemDrops at the same spot and
 * returns how many of them reached the inventory. Drops that are left behind stay in the scene for
 * the next call. ZNet, ZNetScene and ZDOMan are replaced for the test and restored in finally.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AutoPickupCarryLimitTests
    {
        [Fact]
        public void AutoPickupTakesItemsOnlyWhileTheyFitTheCarryLimit()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("CarryWorld");
            Player player = new GameObject("CarryPicker").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                player.m_inventory = new Inventory("Pack", null, 8, 4);
                int PickUp(float limit)
                {
                    player.m_maxCarryWeight = limit;
                    int before = player.m_inventory.NrOfItems();
                    for (int i = 0; i < 3; i++)
                    {
                        GameObject ore = new GameObject("CarryOre", typeof(ZNetView), typeof(SphereCollider));
                        ore.AddComponent<ItemDrop>().m_itemData.m_shared.m_weight = 100f;
                        // Every drop is placed at the same point near the player, so distance
                        // cannot decide which ones are taken.
                        ore.transform.position = Vector3.up;
                    }
                    player.AutoPickup(0.02f);
                    // The result is a difference of NrOfItems, so items taken in an earlier call
                    // are not counted again.
                    return player.m_inventory.NrOfItems() - before;
                }
                // Each item taken is weighed against the limit afresh: 250 takes two of three, then 350 one more of the four left.
                Assert.Equal(2, PickUp(250f));
                // Two items already weigh 200, so a limit of 350 leaves room for one more: 300
                // fits, while a fourth item would reach 400.
                Assert.Equal(1, PickUp(350f));
            }
            finally
            {
                // Drops are found by name because the ones not picked up are still live in the
                // scene.
                foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(item => item.name == "CarryOre"))
                    Object.Destroy(item.gameObject);
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
