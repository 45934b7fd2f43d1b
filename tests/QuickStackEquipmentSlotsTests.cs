/*
 * Checks that quick stacking moves loose wood into a chest but leaves wood in certain low cells
 * alone, and that restock then tops up only one of those cells. A loaded local player with an 8x6
 * inventory stands by a chest that holds a full stack of 50 wood. Three 5-wood stacks go to (0,0),
 * (1,4) and (0,5). After DoQuickStack only the two lower cells still hold wood. After DoRestock
 * the (0,5) stack is at 50 and (1,4) is still at 5.
 */
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickStackEquipmentSlotsTests
    {
        /// <summary>
        /// Builds a wood stack of the given size with a cap of 50, so the chest's Wood(50) is
        /// already full.
        /// </summary>
        private static ItemDrop.ItemData Wood(int stack)
        {
            ItemDrop.ItemData wood = new ItemDrop.ItemData { m_stack = stack };
            (wood.m_shared.m_name, wood.m_shared.m_maxStackSize) = ("$item_wood", 50);
            return wood;
        }

        [Fact]
        public void QuickStackLeavesEquipmentAndQuickSlotsAloneAndRestockFillsOnlyQuickSlots()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject body = new GameObject("SlotPlayer"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                // Six rows, so that rows 4 and 5 exist for the (1,4) and (0,5) cells used below.
                player.m_inventory = new Inventory("Inventory", null, 8, 6);
                player.Load(new ZPackage(new byte[4]));
                chestBody.AddComponent<ZNetView>();
                Inventory chest = chestBody.AddComponent<Container>().GetInventory();
                chest.AddItem(Wood(50));
                // Wood in the bag, in an equipment cell and in a quick slot.
                player.m_inventory.AddItem(Wood(5), new Vector2i(0, 0));
                player.m_inventory.AddItem(Wood(5), new Vector2i(1, 4));
                player.m_inventory.AddItem(Wood(5), new Vector2i(0, 5));
                QuickStackModule.DoQuickStack(player);
                // The tuples are (x, y, stack): the (0,0) wood went to the chest and the other two
                // stayed where they were.
                Assert.Equal(new[] { (1, 4, 5), (0, 5, 5) }, System.Linq.Enumerable.Select(player.m_inventory.GetAllItems(), item => (item.m_gridPos.x, item.m_gridPos.y, item.m_stack)));
                RestockModule.DoRestock(player);
                // After the quick stack the chest held 50 + 5 = 55. Restock takes 45 of them to
                // bring (0,5) up to the cap of 50.
                Assert.Equal((5, 50), (player.m_inventory.GetItemAt(1, 4).m_stack, player.m_inventory.GetItemAt(0, 5).m_stack));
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
