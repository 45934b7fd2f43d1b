/*
 * Presses and releases the PlantingGridModifier button on a fresh ZInput, running
 * InputPatches.Prefix after each change to check that modifierHeld follows it. It also checks the
 * case where input is not read for three frames while the flag is still set. The ZInput singleton
 * and the static modifierHeld flag are reset afterwards.
 */
using Advize_PlantEasily;
using EpicLootProgressionFix.Start;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PlantingGridModifierTests
    {
        [Fact]
        public void GridModifierFollowsItsRebindableButton()
        {
            _ = StartedPlugin.Plugin;
            ZInput input = ZInput.instance;
            GameObject body = new GameObject("Planter");
            try
            {
                Player player = body.AddComponent<Player>();
                ZInput keys = new ZInput();
                // The NotNull check fails early if no button is defined under
                // PlantingGridModifier.Button.
                ZInput.ButtonDef button = keys.GetButtonDef(PlantingGridModifier.Button);
                Assert.NotNull(button);
                button.m_pressed = true;
                InputPatches.Prefix(player);
                Assert.True(InputPatches.modifierHeld);
                (button.m_pressed, button.m_released) = (false, true);
                InputPatches.Prefix(player);
                Assert.False(InputPatches.modifierHeld);
                // Held when the input stops being read for some frames: the release may have been missed.
                (button.m_pressed, button.m_released) = (true, false);
                InputPatches.Prefix(player);
                // m_released is left false, so only the three stepped frames without a Prefix call
                // can explain modifierHeld being cleared.
                button.m_pressed = false;
                for (int frame = 0; frame < 3; frame++)
                    Frames.Step();
                InputPatches.Prefix(player);
                Assert.False(InputPatches.modifierHeld);
            }
            finally
            {
                // modifierHeld is static, so it is cleared for later tests.
                InputPatches.modifierHeld = false;
                ZInput.instance = input;
                Object.Destroy(body);
            }
        }
    }
}
