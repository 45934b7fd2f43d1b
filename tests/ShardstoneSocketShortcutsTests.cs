/*
 * Exercises the socket window's quick-socket, quick-remove and drag-into-socket handlers against a
 * magic sword in the player's inventory. The constructor builds the player, grid and inventory
 * GUI, opens ShardUI for the sword and reads its private socket row through Traverse. Dispose
 * clears injected keys, closes the window and restores the local player. Private ShardUI methods
 * are reached by reflection through Call. Each fact steps frames with Click to show that only a
 * fresh press of the left button acts, and only once per frame.
 */
using System;
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // The socket row of a magic sword open beside the visible inventory, as the socket window shows it.
    public class ShardstoneSocketShortcutsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact and disposes it afterwards, so every fact gets
        /// its own player, inventory and window.
        /// </summary>
        private readonly Player previous = Player.m_localPlayer;
        private readonly GameObject playerObject = new GameObject("SocketPlayer"), guiObject = new GameObject("SocketGui");
        private readonly Inventory inventory = new Inventory("Inventory", null, 8, 4);
        private readonly InventoryGui gui;
        private readonly Inventory row;

        public ShardstoneSocketShortcutsTests()
        {
            _ = StartedPlugin.Plugin;
            foreach (string effect in new[] { "SocketTestFire", "SocketTestFrost" })
                MagicItemEffectDefinitions.AllDefinitions[effect] = new MagicItemEffectDefinition { Type = effect };
            Player.m_localPlayer = playerObject.AddComponent<Player>();
            Player.m_localPlayer.m_inventory = inventory;
            ItemDrop.ItemData sword = new ItemDrop.ItemData();
            sword.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic });
            inventory.AddItem(sword);
            guiObject.AddComponent<Animator>().SetBool("visible", true);
            InventoryGrid grid = guiObject.AddComponent<InventoryGrid>();
            // Traverse writes the grid's m_inventory field by name, so the player grid shows the
            // inventory that holds the sword.
            Traverse.Create(grid).Field("m_inventory").SetValue(inventory);
            guiObject.AddComponent<InventoryGui>().m_playerGrid = grid;
            gui = InventoryGui.instance;
            ShardUI.Open(gui, sword);
            // _slots is the window's socket row, held as an Inventory, and its width is the socket
            // count.
            row = Traverse.Create(typeof(ShardUI)).Field("_slots").GetValue<Inventory>();
        }

        public void Dispose()
        {
            // The Input key sets are static, so without these removals the keys a fact added would
            // leak into the next fact.
            Input.Held.Remove(KeyCode.Mouse0);
            Input.Pressed.Remove(KeyCode.Mouse0);
            Input.Held.Remove(KeyCode.LeftControl);
            ShardUI.Close();
            MagicItemEffectDefinitions.AllDefinitions.Remove("SocketTestFire");
            MagicItemEffectDefinitions.AllDefinitions.Remove("SocketTestFrost");
            Object.Destroy(guiObject);
            Object.Destroy(playerObject);
            Player.m_localPlayer = previous;
        }

        /// <summary>
        /// Builds an etched rune stack with one effect at value 10. The name ends in the effect
        /// type, which the asserts use to tell fire from frost.
        /// </summary>
        private static ItemDrop.ItemData Rune(string effect, int stack = 1)
        {
            ItemDrop.ItemData rune = new ItemDrop.ItemData { m_stack = stack };
            rune.m_shared.m_name = "$mod_epicloot_etched_rune " + effect;
            (rune.m_shared.m_itemType, rune.m_shared.m_ammoType, rune.m_shared.m_maxStackSize) = (ItemDrop.ItemData.ItemType.Tool, "Epic|Runestone", 10);
            rune.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(effect, 10) } });
            return rune;
        }

        /// <summary>
        /// Invokes a static ShardUI method by name with no target and casts the result to bool.
        /// </summary>
        private static bool Call(string method, params object[] arguments) =>
            (bool)AccessTools.Method(typeof(ShardUI), method).Invoke(null, arguments);

        // A new frame with the left button just pressed, or only held.
        private static void Click(bool fresh)
        {
            Frames.Step();
            Input.Held.Add(KeyCode.Mouse0);
            if (fresh) Input.Pressed.Add(KeyCode.Mouse0);
            else Input.Pressed.Remove(KeyCode.Mouse0);
        }

        [Fact]
        public void QuickSocketSwapsWithCtrlWhenEverySocketIsFullAndNeedsAFreshClick()
        {
            ItemDrop.ItemData fire = Rune("SocketTestFire", 2);
            inventory.AddItem(fire);
            // Fills every socket, with a fire rune in socket 0 and frost runes in all the others,
            // so no socket is free.
            for (int slot = 0; slot < row.GetWidth(); slot++)
                row.AddItem(Rune(slot == 0 ? "SocketTestFire" : "SocketTestFrost"), new Vector2i(slot, 0));
            // A held button is no click; a fresh click without Ctrl socket as usual.
            Click(false);
            Assert.False(Call("QuickSocket", gui, fire));
            Click(true);
            Assert.True(Call("QuickSocket", gui, fire));
            // A second call in the same frame is the same click.
            Assert.False(Call("QuickSocket", gui, fire));
            // With Ctrl, the first different stone is swapped out for one fire rune.
            Input.Held.Add(KeyCode.LeftControl);
            Click(true);
            // Socket 0 already holds fire, so the swap lands on socket 1. Its frost rune returns
            // to the inventory, and the fire stack ends at 1.
            Call("QuickSocket", gui, fire);
            Assert.Equal("$mod_epicloot_etched_rune SocketTestFire", row.GetItemAt(1, 0).m_shared.m_name);
            Assert.Equal(1, fire.m_stack);
            Assert.Contains(inventory.GetAllItems(), item => item.m_shared.m_name == "$mod_epicloot_etched_rune SocketTestFrost");
        }

        [Fact]
        public void QuickRemovalNeedsAFreshClick()
        {
            // Follows the same rule as quick socketing: a held button fails, a fresh press
            // succeeds, and a repeat in that frame fails.
            Click(false);
            Assert.False(Call("QuickRemoveFromSocket"));
            Click(true);
            Assert.True(Call("QuickRemoveFromSocket"));
            Assert.False(Call("QuickRemoveFromSocket"));
        }

        [Fact]
        public void ShardDraggedFromTheInventoryOntoTheSocketRowIsPlaced()
        {
            // ShardEffects maps shard prefab names to effects. The test prefab's entry gives the
            // plain item below a shard effect and is removed in finally.
            var effects = Traverse.Create(typeof(Shards)).Field("ShardEffects").GetValue<Dictionary<string, MagicItemEffect>>();
            GameObject prefab = new GameObject("SocketTestShard");
            effects[prefab.name] = new MagicItemEffect("SocketTestShardEffect", 5);
            try
            {
                ItemDrop.ItemData shard = new ItemDrop.ItemData { m_stack = 3, m_dropPrefab = prefab };
                (shard.m_shared.m_name, shard.m_shared.m_maxStackSize) = ("$socket_test_shard", 10);
                inventory.AddItem(shard);
                // Dropped onto the second socket: one shard goes in, the rest stay.
                Assert.True(Call("SwapIntoSocket", inventory, shard, new Vector2i(1, 0), null));
                Assert.Equal("$socket_test_shard", row.GetItemAt(1, 0).m_shared.m_name);
                Assert.Equal(1, row.GetItemAt(1, 0).m_stack);
                Assert.Equal(2, shard.m_stack);
                // Dropped from another inventory, the drag is EpicLoot's own and places nothing here.
                Call("SwapIntoSocket", new Inventory("Chest", null, 4, 1), shard, new Vector2i(2, 0), null);
                Assert.Null(row.GetItemAt(2, 0));
            }
            finally
            {
                effects.Remove(prefab.name);
                Object.Destroy(prefab);
            }
        }
    }
}
