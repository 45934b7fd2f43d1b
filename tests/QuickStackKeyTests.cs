/*
 * Drives Player.Update with simulated input to show which input starts a quick stack. The chest
 * holds 10 wood and the player carries 5. Pressing P through the Input stub's Pressed set moves
 * nothing. Setting m_pressed on the ZInput button def named by QuickStackKey.QuickStackButton
 * moves all 5 wood. ZInput.instance is saved and restored along with the other globals the test
 * touches.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class QuickStackKeyTests
    {
        [Fact]
        public void TheNativeQuickStackButtonQuickStacksAndQuickStacksOwnKeyNoLongerDoes()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local, ZInput input) = (ZDOMan.instance, Player.m_localPlayer, ZInput.instance);
            GameObject body = new GameObject("StackingPlayer"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                new ZDOMan(64);
                // The button def is taken from a freshly built ZInput, and the test later presses
                // it by setting m_pressed directly.
                ZInput.ButtonDef button = new ZInput().GetButtonDef(QuickStackKey.QuickStackButton);
                Inventory chest = QuickStackSingleItemsTests.PlayerAndChest(body, chestBody, out Player player);
                ItemDrop.ItemData Wood(int stack)
                {
                    ItemDrop.ItemData wood = new ItemDrop.ItemData { m_stack = stack };
                    (wood.m_shared.m_name, wood.m_shared.m_maxStackSize) = ("$item_wood", 50);
                    return wood;
                }
                chest.AddItem(Wood(10));
                player.m_inventory.AddItem(Wood(5));
                // Quick Stack's own shortcut, P, is read only on a controller now.
                Input.Pressed.Add(KeyCode.P);
                // P is removed in finally, so an Update that throws cannot leave the key pressed
                // for later tests.
                try { player.Update(); }
                finally { Input.Pressed.Remove(KeyCode.P); }
                // Counts are (carried, in chest): still 5 and 10, so P moved nothing.
                Assert.Equal((5, 10), (player.m_inventory.CountItems("$item_wood"), chest.CountItems("$item_wood")));
                button.m_pressed = true;
                player.Update();
                // 5 + 10 = 15 in the chest and none carried.
                Assert.Equal((0, 15), (player.m_inventory.CountItems("$item_wood"), chest.CountItems("$item_wood")));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(chestBody);
                (ZDOMan.instance, Player.m_localPlayer, ZInput.instance) = (objects, local, input);
            }
        }
    }
}
