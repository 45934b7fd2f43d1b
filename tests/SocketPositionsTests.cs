/*
 * Checks that a stone dragged to another column in ShardUI stays there when the sockets are saved.
 * It also checks that a later AddShard fills the leftmost free column, and that removing that
 * stone leaves the moved one in place. SocketsUI.OpenInventory and OpenEquipment are saved first
 * and put back in the finally, which also removes the two effect names from AllDefinitions.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.ShardStones;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SocketPositionsTests
    {
        [Fact]
        public void StonesKeepTheColumnsThePlayerPutThemIn()
        {
            _ = StartedPlugin.Plugin;
            (Inventory open, ItemDrop.ItemData openItem) = (SocketsUI.OpenInventory, SocketsUI.OpenEquipment);
            SocketConflictsTests.Define("PositionFirst");
            SocketConflictsTests.Define("PositionSecond");
            try
            {
                ItemDrop.ItemData gear = new ItemDrop.ItemData();
                // Three empty sockets, so column 0 is the first free one for the AddShard below.
                gear.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, SocketCount = 3 });
                Assert.True(ShardSocketManager.AddShard(gear, SocketConflictsTests.Stone("PositionFirst"), 0));
                // The player moves the stone to the last column and closes the sockets.
                ShardUI.Open(null, gear);
                // The only stone is at index 0; the test moves it by setting m_gridPos before
                // Close and expects Close to save that column.
                SocketsUI.OpenInventory.GetAllItems()[0].m_gridPos = new Vector2i(2, 0);
                ShardUI.Close();

                // A new stone takes the first free column, left of the moved one.
                Assert.True(ShardSocketManager.AddShard(gear, SocketConflictsTests.Stone("PositionSecond"), 1));
                // The socket list follows the columns left to right: the new stone in column 0
                // comes before the moved one in column 2.
                Assert.Equal(new[] { "PositionSecond", "PositionFirst" }, gear.GetMagicItem().Sockets.Select(socket => socket.Effect.EffectType));
                ShardUI.Open(null, gear);
                // The columns are sorted, so only which columns are taken is checked, not the
                // order GetAllItems returns the stones in.
                Assert.Equal(new[] { 0, 2 }, SocketsUI.OpenInventory.GetAllItems().Select(stone => stone.m_gridPos.x).OrderBy(x => x));
                ShardUI.Close();

                // Taking it out again leaves the moved stone in its column.
                Assert.NotNull(ShardSocketManager.RemoveShard(gear, 0));
                ShardUI.Open(null, gear);
                Assert.Equal(new[] { 2 }, SocketsUI.OpenInventory.GetAllItems().Select(stone => stone.m_gridPos.x));
                ShardUI.Close();
            }
            finally
            {
                if (ShardUI.IsOpen) ShardUI.Close();
                (SocketsUI.OpenInventory, SocketsUI.OpenEquipment) = (open, openItem);
                MagicItemEffectDefinitions.AllDefinitions.Remove("PositionFirst");
                MagicItemEffectDefinitions.AllDefinitions.Remove("PositionSecond");
            }
        }
    }
}
