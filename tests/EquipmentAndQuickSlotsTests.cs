using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Slots = EquipmentAndQuickSlots.Slots;

namespace EpicLootProgressionFix.Tests
{
    public class EquipmentAndQuickSlotsTests
    {
        // The open inventory of a player with a bag of 4 rows over the equipment and quick-slot rows, one frame with the key pressed over the item.
        internal static void PressOver(InventoryGui gui, ItemDrop.ItemData item, KeyCode key)
        {
            Input.mousePosition = new Vector3(item.m_gridPos.x, item.m_gridPos.y);
            Input.Pressed.Add(key);
            try { AccessTools.Method(typeof(InventoryGui), "Update").Invoke(gui, null); }
            finally { Input.Pressed.Remove(key); }
        }

        internal static ItemDrop.ItemData Carried(Player player, int x, int y)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y) };
            player.m_inventory.GetAllItems().Add(item);
            return item;
        }

        internal static (Player, InventoryGui) OpenInventory(GameObject holder)
        {
            Player player = holder.AddComponent<Player>();
            player.m_inventory = new Inventory("Inventory", null, 8, 6);
            Player.m_localPlayer = player;
            GameObject screen = new GameObject("Screen");
            screen.transform.SetParent(holder.transform);
            screen.AddComponent<Animator>().SetBool("visible", true);
            InventoryGrid grid = RuneIcons.DrawInventory(player.m_inventory).GetComponent<InventoryGrid>();
            grid.transform.SetParent(holder.transform);
            InventoryGui gui = screen.AddComponent<InventoryGui>();
            (gui.m_playerGrid, gui.m_splitDialog) = (grid, Ui.Child<UIGroupHandler>(screen, "Split"));
            gui.m_splitDialog.gameObject.SetActive(false);
            return (player, gui);
        }

        [Fact]
        public void AQuickSlotKeyMovesTheHoveredItemIntoItsSlot()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject holder = new GameObject("QuickSlotPlayer");
            try
            {
                (Player player, InventoryGui gui) = OpenInventory(holder);
                ItemDrop.ItemData mead = Carried(player, 2, 1), bread = Carried(player, 3, 2);
                // The first quick-slot key (Z) fills the first quick slot, the second (X) the second, in the row under the equipment.
                PressOver(gui, mead, KeyCode.Z);
                Assert.Equal(new Vector2i(0, 5), mead.m_gridPos);
                PressOver(gui, bread, KeyCode.X);
                Assert.Equal(new Vector2i(1, 5), bread.m_gridPos);
                // An item already in a hidden row doesn't move, and a key that is no quick-slot key does nothing.
                PressOver(gui, mead, KeyCode.X);
                Assert.Equal(new Vector2i(0, 5), mead.m_gridPos);
                ItemDrop.ItemData axe = Carried(player, 0, 0);
                PressOver(gui, axe, KeyCode.G);
                Assert.Equal(new Vector2i(0, 0), axe.m_gridPos);
            }
            finally
            {
                Object.Destroy(holder);
                Player.m_localPlayer = local;
            }
        }
    }
}
