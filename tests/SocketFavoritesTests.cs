/*
 * Checks that a mark in a socket stone's custom data survives closing and reopening ShardUI while
 * that socket keeps the same effect. It also checks that the mark is dropped once the socket's
 * effect changes, and kept when a socket to its left is emptied. Each test saves a MagicItem on a
 * bare ItemData, opens ShardUI on it with an InventoryGui, and reads the stone row through the
 * private static _slots inventory. The stone for socket i sits at column i of row 0. The finally
 * blocks close the UI only if it is still open, then destroy the GUI object.
 */
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SocketFavoritesTests
    {
        /// <summary>
        /// Custom data key, written with the value "1" to mark a stone; the tests expect ShardUI to
        /// restore it on the rebuilt stone.
        /// </summary>
        private const string Marker = "valheim.epiclootprogressionfix.favorite.marked";

        [Fact]
        public void AMarkedSocketStoneKeepsItsMarkAcrossReopeningWhileItsSocketHoldsTheSameEffect()
        {
            _ = StartedPlugin.Plugin;
            GameObject guiObject = new GameObject("SocketFavoritesGui");
            try
            {
                InventoryGui gui = guiObject.AddComponent<InventoryGui>();
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                MagicItem magic = new MagicItem { Rarity = ItemRarity.Epic };
                magic.Sockets.Add(new SocketedEffect(new MagicItemEffect("SocketFavoriteFire", 5), "ShardFire", ItemRarity.Epic));
                magic.Sockets.Add(new SocketedEffect(new MagicItemEffect("SocketFavoriteFrost", 5), "ShardFrost", ItemRarity.Epic));
                sword.SaveMagicItem(magic);
                // Read again after every Open, since each open builds the stone row anew and an
                // earlier reference would hold the previous session's stones.
                Inventory Row() => Traverse.Create(typeof(ShardUI)).Field("_slots").GetValue<Inventory>();

                // The player marks the frost stone in the second socket and the sockets are saved.
                ShardUI.Open(gui, sword);
                // The mark is written straight into the stone's custom data, so Close must carry
                // it into the saved item for the reopen to see it.
                Row().GetItemAt(1, 0).m_customData[Marker] = "1";
                ShardUI.Close();
                // Reopened, the rebuilt frost stone carries the mark again and the fire stone none.
                ShardUI.Open(gui, sword);
                Assert.True(Row().GetItemAt(1, 0).m_customData.TryGetValue(Marker, out string mark) && mark == "1");
                Assert.False(Row().GetItemAt(0, 0).m_customData.ContainsKey(Marker));
                ShardUI.Close();

                // Once the second socket holds another effect, its new stone is not marked.
                MagicItem changed = sword.GetMagicItem();
                // Socket 1 now holds fire, the same effect as the unmarked socket 0, so the mark
                // must not reappear on its rebuilt stone.
                changed.Sockets[1] = new SocketedEffect(new MagicItemEffect("SocketFavoriteFire", 5), "ShardFire", ItemRarity.Epic);
                sword.SaveMagicItem(changed);
                ShardUI.Open(gui, sword);
                Assert.False(Row().GetItemAt(1, 0).m_customData.ContainsKey(Marker));
            }
            finally
            {
                if (ShardUI.IsOpen) ShardUI.Close();
                Object.Destroy(guiObject);
            }
        }

        [Fact]
        public void AMarkedStoneKeepsItsMarkWhenASocketLeftOfItIsEmptied()
        {
            _ = StartedPlugin.Plugin;
            GameObject guiObject = new GameObject("SocketFavoritesRemovalGui");
            try
            {
                InventoryGui gui = guiObject.AddComponent<InventoryGui>();
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                // Three sockets, all filled, and every stone has the name "Shard", so only their
                // effects and columns tell them apart.
                MagicItem magic = new MagicItem { Rarity = ItemRarity.Epic, SocketCount = 3 };
                foreach (string effect in new[] { "SocketFavoriteFire", "SocketFavoriteFrost", "SocketFavoritePoison" })
                    magic.Sockets.Add(new SocketedEffect(new MagicItemEffect(effect, 5), "Shard", ItemRarity.Epic));
                sword.SaveMagicItem(magic);
                Inventory Row() => Traverse.Create(typeof(ShardUI)).Field("_slots").GetValue<Inventory>();

                // The player marks the poison stone in the last socket, then takes out the middle one.
                ShardUI.Open(gui, sword);
                Row().GetItemAt(2, 0).m_customData[Marker] = "1";
                ShardUI.Close();
                // Removing socket 1 leaves sockets 0 and 2 filled; the check below expects the
                // poison stone to stay in column 2 rather than slide left into column 1, and to
                // keep its mark.
                Assert.NotNull(ShardSocketManager.RemoveShard(sword, 1));
                // Reopened, the poison stone keeps its column and its mark.
                ShardUI.Open(gui, sword);
                Assert.True(Row().GetItemAt(2, 0).m_customData.ContainsKey(Marker));
            }
            finally
            {
                if (ShardUI.IsOpen) ShardUI.Close();
                Object.Destroy(guiObject);
            }
        }
    }
}
