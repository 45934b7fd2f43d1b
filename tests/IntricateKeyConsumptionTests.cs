/*
 * Checks that Door.UseItem takes a bloodgold key one at a time, three becoming two, and takes any
 * other key's whole stack, two becoming none. Using the crypt key leaves the bloodgold count
 * alone. The door runs on a fresh ZDOMan, and the saved one is restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class IntricateKeyConsumptionTests
    {
        [Fact]
        public void ABloodgoldKeyIsTakenOneAtATimeAndAnyOtherKeyWhole()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            Player player = new GameObject("KeyPlayer").AddComponent<Player>();
            GameObject gate = new GameObject("KeyDoor");
            try
            {
                // The door's ZNetView is created after this, against the fresh ZDOMan.
                new ZDOMan(64);
                gate.AddComponent<ZNetView>();
                gate.AddComponent<Animator>();
                Door door = gate.AddComponent<Door>();
                // An 8 × 4 inventory has room for both key stacks.
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData bloodgold = new ItemDrop.ItemData { m_stack = 3, m_shared = { m_name = "$item_bloodgoldkey", m_maxStackSize = 10 } };
                ItemDrop.ItemData crypt = new ItemDrop.ItemData { m_stack = 2, m_shared = { m_name = "$item_cryptkey", m_maxStackSize = 10 } };
                player.m_inventory.AddItem(bloodgold);
                player.m_inventory.AddItem(crypt);
                // Three bloodgold keys become two.
                Assert.True(door.UseItem(player, bloodgold));
                Assert.Equal(2, player.m_inventory.CountItems("$item_bloodgoldkey"));
                Assert.True(door.UseItem(player, crypt));
                // The whole stack of two crypt keys is taken.
                Assert.Equal(0, player.m_inventory.CountItems("$item_cryptkey"));
                // The earlier bloodgold count of 2 is untouched by the crypt use.
                Assert.Equal(2, player.m_inventory.CountItems("$item_bloodgoldkey"));
            }
            finally
            {
                ZDOMan.instance = objects;
                Object.Destroy(player.gameObject);
                Object.Destroy(gate);
            }
        }
    }
}
