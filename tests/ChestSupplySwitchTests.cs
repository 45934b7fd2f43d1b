using AzuCraftyBoxes;
using BepInEx.Configuration;
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestSupplySwitchTests
    {
        [Fact]
        public void TheContainerToggleKeyTakesEitherShiftAndWinsOverQuickStackOnTheSameKey()
        {
            _ = StartedPlugin.Plugin;
            KeyboardShortcut toggle = new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift), quickStack = new KeyboardShortcut(KeyCode.G);
            Input.Pressed.Add(KeyCode.G);
            try
            {
                // No Shift: AzuCraftyBoxes' toggle is not pressed and Quick Stack's G is.
                Assert.False(toggle.IsKeyDown());
                Assert.True(KeybindChecker.IsKeyDown(quickStack));
                // Right Shift counts for the toggle's Left Shift, and then Quick Stack yields.
                Input.Held.Add(KeyCode.RightShift);
                Assert.True(toggle.IsKeyDown());
                Assert.False(KeybindChecker.IsKeyDown(quickStack));
                // Another Quick Stack key is left alone.
                Input.Pressed.Add(KeyCode.T);
                Assert.True(KeybindChecker.IsKeyDown(new KeyboardShortcut(KeyCode.T)));
            }
            finally
            {
                Input.Pressed.Remove(KeyCode.G);
                Input.Pressed.Remove(KeyCode.T);
                Input.Held.Remove(KeyCode.RightShift);
            }
        }
    }
}
