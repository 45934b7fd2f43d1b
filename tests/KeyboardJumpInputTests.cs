/*
 * Checks that PlayerController.FixedUpdate starts a jump on a fresh press even when the last step
 * already saw jump held, and not when the button is only still held. Step resets stamina to 100,
 * sets the last-jump flag and the button's held and pressed state, runs one physics step, and
 * returns the stamina spent. That amount is nonzero only when a jump happened.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class KeyboardJumpInputTests
    {
        [Fact]
        public void AFreshJumpPressCountsEvenWhileTheLastStepHeldJump()
        {
            _ = StartedPlugin.Plugin;
            (ZInput input, Player local) = (ZInput.instance, Player.m_localPlayer);
            Player player = new GameObject("JumpPlayer").AddComponent<Player>();
            try
            {
                ZInput.ButtonDef jump = new ZInput().GetButtonDef("Jump");
                PlayerController controller = player.gameObject.AddComponent<PlayerController>();
                (controller.m_character, Player.m_localPlayer) = (player, player);
                float Step(bool lastHeld, bool pressed)
                {
                    float stamina = player.m_stamina = 100f;
                    (controller.m_lastJump, jump.m_held, jump.m_pressed) = (lastHeld, true, pressed);
                    controller.FixedUpdate();
                    return stamina - player.m_stamina;
                }
                // Released and pressed again within one physics step: it jumps.
                Assert.True(Step(true, true) > 0f);
                // Only still held from the last step: no new jump; a first press jumps as before.
                Assert.Equal(0f, Step(true, false));
                Assert.True(Step(false, true) > 0f);
            }
            finally
            {
                (ZInput.instance, Player.m_localPlayer) = (input, local);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
