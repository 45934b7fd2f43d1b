/*
 * Checks where a chest withdrawal with no target cell lands while another withdrawal still waits
 * on a bag cell. The new stack goes to the next free cell, (1, 0). Once every other cell of the
 * first four rows is filled, the request comes back with a drag amount of 0 and the chest keeps
 * its stones. The pending package and its blocked cell are set up by hand, and the package is
 * removed in finally.
 */
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestRequestRoomTests
    {
        [Fact]
        public void AWithdrawalWithoutACellKeepsClearOfPendingOnes()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject holder = new GameObject("RoomChest");
            RequestChestRemove pending = null;
            try
            {
                new ZDOMan(64);
                holder.AddComponent<ZNetView>();
                Container chest = holder.AddComponent<Container>();
                // The bag has six rows, but only the first four are filled below. The refusal
                // shows that rows 4 and 5 are not counted as room.
                Inventory bag = new Inventory("Bag", null, 8, 6);
                ItemDrop.ItemData Stone(int x)
                {
                    ItemDrop.ItemData stone = new ItemDrop.ItemData { m_stack = 10, m_gridPos = new Vector2i(x, 0), m_shared = { m_name = "$item_roomstone", m_maxStackSize = 10 } };
                    chest.GetInventory().GetAllItems().Add(stone);
                    return stone;
                }
                // Another withdrawal still on its way to the first cell.
                pending = new RequestChestRemove(Vector2i.zero, Vector2i.zero, 1, null, chest.GetInventory(), bag);
                PackageHandler.AddPackage(pending);
                // Blocking (0, 0) marks it as awaited by the pending request.
                InventoryBlock.Get(bag).BlockSlot(Vector2i.zero);
                // (-1, -1) stands for no particular target cell.
                Vector2i anywhere = new Vector2i(-1, -1);
                // The new one is pinned to the next free cell instead of landing on the awaited one.
                ContainerHandler.RemoveItemFromChest(chest, Stone(0), bag, anywhere, ZDOID.None);
                Assert.NotNull(bag.GetItemAt(1, 0));
                Assert.Null(bag.GetItemAt(0, 0));
                // With every other visible cell taken, it is answered empty and the stones stay in the chest.
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                        if (bag.GetItemAt(x, y) == null && (x, y) != (0, 0))
                            bag.GetAllItems().Add(new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y), m_shared = { m_name = "$item_roomfiller" } });
                // The first stack of 10 already went to the bag, so the chest still holds exactly
                // the second stack of 10.
                RequestChestRemove refused = ContainerHandler.RemoveItemFromChest(chest, Stone(1), bag, anywhere, ZDOID.None);
                Assert.Equal((0, 10), (refused.dragAmount, chest.GetInventory().CountItems("$item_roomstone")));
            }
            finally
            {
                // The pending request lives in the shared package handler, so it is removed even
                // when an assertion failed.
                if (pending != null)
                {
                    PackageHandler.RemovePackage(pending.ID);
                }
                Object.Destroy(holder);
                ZDOMan.instance = objects;
            }
        }
    }
}
