/*
 * Checks that pressing Escape closes the inventory while a craft is in progress and cancels that
 * craft. A shown InventoryGui with a running craft timer is stepped twice by half a second, first
 * with no key pressed and then with Escape.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingCloseKeysTests
    {
        [Fact]
        public void EscapeClosesTheInventoryWhileACraftIsRunning()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui gui, Player local) = (InventoryGui.instance, Player.m_localPlayer);
            GameObject screen = new GameObject("CraftingScreen");
            Player player = new GameObject("CraftingPlayer").AddComponent<Player>();
            try
            {
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                Player.m_localPlayer = player;
                screen.AddComponent<Animator>();
                InventoryGui inventory = screen.AddComponent<InventoryGui>();
                (inventory.m_craftDuration, inventory.m_pvp) = (10f, screen.AddComponent<UnityEngine.UI.Toggle>());
                Traverse timer = Traverse.Create(inventory).Field("m_craftTimer");
                inventory.Show(null);
                // Setting the private timer to 0 starts a craft without going through the craft
                // button.
                timer.SetValue(0f);
                // Crafting goes on while no key is pressed; Escape closes the screen mid-craft.
                Frames.Step(0.5f);
                Assert.True(InventoryGui.IsVisible());
                Input.Pressed.Add(KeyCode.Escape);
                Frames.Step(0.5f);
                Assert.False(InventoryGui.IsVisible());
                // A timer back at -1 means the craft was cancelled, not just left running behind a
                // hidden screen.
                Assert.Equal(-1f, timer.GetValue<float>());
            }
            finally
            {
                // Pressed keys are shared state, so Escape is cleared even when an assertion
                // fails.
                Input.Pressed.Clear();
                Object.Destroy(screen);
                Object.Destroy(player.gameObject);
                (InventoryGui.instance, Player.m_localPlayer) = (gui, local);
            }
        }
    }
}
