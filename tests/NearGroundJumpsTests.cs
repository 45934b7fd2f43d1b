using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NearGroundJumpsTests
    {
        [Fact]
        public void DoubleJumperJustAboveTheGroundJumpsAsIfGrounded()
        {
            _ = StartedPlugin.Plugin;
            (ZInput input, Player local) = (ZInput.instance, Player.m_localPlayer);
            GameObject body = new GameObject("JumpPlayer", typeof(CapsuleCollider)), ground = new GameObject("JumpGround", typeof(BoxCollider));
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                PlayerController controller = body.AddComponent<PlayerController>();
                controller.m_character = player;
                ZInput.ButtonDef jump = new ZInput().GetButtonDef("Jump");
                (body.transform.position, ground.transform.localScale) = (new Vector3(500f, 50f, 0f), new Vector3(10f, 1f, 10f));
                // Presses jump while airborne for half a second, a second after the last jump,
                // with the ground the given distance below the feet.
                bool Jump(float height)
                {
                    ground.transform.position = new Vector3(500f, 49.5f - height, 0f);
                    (player.m_onGround, player.m_lastGroundTouch, player.m_jumpTimer, player.m_groundContact) = (false, 0.5f, 1f, false);
                    (controller.m_lastJump, jump.m_held, jump.m_pressed) = (false, true, true);
                    controller.FixedUpdate();
                    Assert.Equal(0.5f, player.m_lastGroundTouch);
                    return player.m_jumpTimer == 0f;
                }
                // Without the double-jump effect the hovering player can't jump.
                Assert.False(Jump(0.6f));
                EquipmentEffectCache.Store(player, MagicEffectType.DoubleJump, 1f);
                Assert.True(Jump(0.6f));
                // With the ground 1.5 m down the jump stays the game's.
                Assert.False(Jump(1.5f));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(ground);
                (ZInput.instance, Player.m_localPlayer) = (input, local);
            }
        }
    }
}
