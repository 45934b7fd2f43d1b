/*
 * Checks that quick stacking moves an item with a stack cap of 1 into a chest only when the chest
 * already holds an item of the same name, and keeps an equipped one. PlayerAndChest is shared with
 * other test classes. It sets the local player, gives it an 8x4 inventory, loads it, and returns
 * the inventory of a Container on the chest object. Ordinary stackables still merge, so 10 + 5
 * wood give 15.
 */
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickStackSingleItemsTests
    {
        /// <summary>
        /// Makes an item with a name, a stack cap and a count. Single items use a cap of 1.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, int maxStack, int stack = 1)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
            (item.m_shared.m_name, item.m_shared.m_maxStackSize) = (name, maxStack);
            return item;
        }

        // A loaded local player and a chest beside it, as Quick Stack finds them.
        internal static Inventory PlayerAndChest(GameObject body, GameObject chestBody, out Player player)
        {
            // Sets the global Player.m_localPlayer. The callers shown save it first and restore it
            // in finally.
            player = Player.m_localPlayer = body.AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4]));
            // The ZNetView is added before the Container, the same order every chest in these
            // tests is built in.
            chestBody.AddComponent<ZNetView>();
            return chestBody.AddComponent<Container>().GetInventory();
        }

        [Fact]
        public void AnUnequippedSingleItemJoinsAChestHoldingOneAndOthersStayWithThePlayer()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject body = new GameObject("StackingPlayer"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                Inventory chest = PlayerAndChest(body, chestBody, out Player player);
                chest.AddItem(Item("$item_sword_iron", 1));
                chest.AddItem(Item("$item_wood", 50, 10));
                ItemDrop.ItemData sword = Item("$item_sword_iron", 1), equipped = Item("$item_sword_iron", 1), axe = Item("$item_axe_bronze", 1), wood = Item("$item_wood", 50, 5);
                // Marked equipped so that a same-named sword checks that equipped items stay even
                // when the chest has a match.
                equipped.m_equipped = true;
                foreach (ItemDrop.ItemData item in new[] { sword, equipped, axe, wood })
                    player.m_inventory.AddItem(item);
                QuickStackModule.DoQuickStack(player);
                // The plain sword joins the chest's sword; the equipped one and the axe, which the chest lacks, stay.
                Assert.Equal(new[] { equipped, axe }, player.m_inventory.GetAllItems());
                // The chest's one sword plus the plain one make 2.
                Assert.Equal(2, chest.CountItems("$item_sword_iron"));
                Assert.Equal(15, chest.CountItems("$item_wood"));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(chestBody);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
