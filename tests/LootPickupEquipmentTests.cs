/*
 * Checks that Humanoid.Pickup puts a weapon into a player's inventory without equipping it, while
 * a humanoid that is not a player still equips it in the right hand. A fresh ZDOMan, with ZNet and
 * ZNetScene on one world object, backs the ZNetViews of the dropped swords; the finally block
 * destroys the objects and restores the three singletons.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LootPickupEquipmentTests
    {
        [Fact]
        public void PlayersPickUpWithoutEquippingWhileOtherHumanoidsEquip()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("PickupWorld");
            GameObject player = new GameObject("PickupPlayer"), troll = new GameObject("PickupTroll");
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                ItemDrop Sword()
                {
                    // Each sword gets its own ZNetView and is a one-handed weapon, the kind that
                    // goes to the right hand.
                    ItemDrop drop = new GameObject("SwordIron", typeof(ZNetView)).AddComponent<ItemDrop>();
                    drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    return drop;
                }
                Humanoid Holder(GameObject gameObject, System.Type type)
                {
                    // The component type is picked at runtime, so the same helper builds both a
                    // Player and a plain Humanoid, each with an 8 by 4 inventory.
                    Humanoid humanoid = (Humanoid)gameObject.AddComponent(type);
                    humanoid.m_inventory = new Inventory("Pack", null, 8, 4);
                    return humanoid;
                }
                Humanoid looter = Holder(player, typeof(Player)), monster = Holder(troll, typeof(Humanoid));
                ItemDrop first = Sword(), second = Sword();
                // The player takes the sword into the pack, but its hands stay empty.
                Assert.True(looter.Pickup(first.gameObject));
                Assert.Contains(first.m_itemData, looter.m_inventory.GetAllItems());
                // A null right item is the check that nothing was equipped.
                Assert.Null(looter.GetRightItem());
                // Another humanoid keeps the game's auto-equip.
                Assert.True(monster.Pickup(second.gameObject));
                // Assert.Same requires the right item to be the drop's own ItemData instance.
                Assert.Same(second.m_itemData, monster.GetRightItem());
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, player, troll }) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
