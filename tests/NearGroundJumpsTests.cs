using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class NearGroundJumpsTests
    {
        [Fact]
        public void DoubleJumperTouchingGroundJumpsAsIfGrounded()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("JumpPlayer", typeof(CapsuleCollider));
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                // Jumps while airborne for half a second, a second after the last jump.
                bool Jump(bool touching)
                {
                    (player.m_onGround, player.m_lastGroundTouch, player.m_jumpTimer, player.m_groundContact) = (false, 0.5f, 1f, touching);
                    player.Jump();
                    Assert.Equal(0.5f, player.m_lastGroundTouch);
                    return player.m_jumpTimer == 0f;
                }
                // Without the double-jump effect the hovering player can't jump.
                Assert.False(Jump(true));
                EquipmentEffectCache.Store(player, MagicEffectType.DoubleJump, 1f);
                Assert.True(Jump(true));
                // Without ground contact (and nothing below) the jump stays the game's.
                Assert.False(Jump(false));
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
