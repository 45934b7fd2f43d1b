/*
 * Exercises the hotbar keys in the open inventory. With the mouse over an item, pressing HotbarN
 * moves that item into hotbar cell N and swaps it with whatever is there; with Shift held, the
 * press changes nothing. PressHotbar sets the mouse position to the item's grid coordinates,
 * registers and presses the button, runs InventoryGui.Update by reflection, then releases the
 * button. The local player and the ZInput instance are saved before the test and restored after
 * it.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class InventorySlotKeysTests
    {
        private static void PressHotbar(InventoryGui gui, ItemDrop.ItemData item, string button)
        {
            Input.mousePosition = new Vector3(item.m_gridPos.x, item.m_gridPos.y);
            // The key path uses the button name after its first six characters, so "Hotbar3" is
            // bound to "<Keyboard>/3".
            ZInput.instance.AddButton(button, "<Keyboard>/" + button.Substring(6));
            ZInput.instance.GetButtonDef(button).m_pressed = true;
            AccessTools.Method(typeof(InventoryGui), "Update").Invoke(gui, null);
            ZInput.instance.GetButtonDef(button).m_pressed = false;
        }

        [Fact]
        public void AHotbarKeySwapsTheHoveredItemIntoThatHotbarCell()
        {
            _ = StartedPlugin.Plugin;
            (Player local, ZInput input) = (Player.m_localPlayer, ZInput.instance);
            GameObject holder = new GameObject("HotbarKeyPlayer");
            try
            {
                new ZInput();
                (Player player, InventoryGui gui) = EquipmentAndQuickSlotsTests.OpenInventory(holder);
                ItemDrop.ItemData sword = EquipmentAndQuickSlotsTests.Carried(player, 4, 2), torch = EquipmentAndQuickSlotsTests.Carried(player, 2, 0);
                // Hotbar 3 over the sword swaps it with the torch in the third hotbar cell.
                PressHotbar(gui, sword, "Hotbar3");
                Assert.Equal((new Vector2i(2, 0), new Vector2i(4, 2)), (sword.m_gridPos, torch.m_gridPos));
                // Hotbar 5 over the torch moves it to the empty fifth cell.
                PressHotbar(gui, torch, "Hotbar5");
                Assert.Equal(new Vector2i(4, 0), torch.m_gridPos);
                // With Shift held, the key is left to the game.
                Input.Held.Add(KeyCode.LeftShift);
                PressHotbar(gui, torch, "Hotbar1");
                Assert.Equal(new Vector2i(4, 0), torch.m_gridPos);
            }
            finally
            {
                Input.Held.Remove(KeyCode.LeftShift);
                Object.Destroy(holder);
                (Player.m_localPlayer, ZInput.instance) = (local, input);
            }
        }
    }
}
