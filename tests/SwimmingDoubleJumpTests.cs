using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SwimmingDoubleJumpTests
    {
        [Fact]
        public void DoubleJumperLeapsOutOfDeepWaterWithAFreshCombo()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            int combo = DoubleJump.MultiJumpCombo;
            GameObject body = new GameObject("DivingPlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                EquipmentEffectCache.Store(player, MagicEffectType.DoubleJump, 2f);
                (player.m_onGround, player.m_lastGroundTouch) = (false, 1f);
                // Three metres under the surface, an entry into swim depth starts a fresh combo.
                DoubleJump.MultiJumpCombo = 2;
                player.m_liquidLevel = 3f;
                player.UpdateMotion();
                Assert.Equal(0, DoubleJump.MultiJumpCombo);
                // The air jump gains the speed to rise three metres more: √(8² + 2 · 9.81 · 3).
                Assert.True(DoubleJump.MultiJump(player, 10f));
                Assert.Equal(Mathf.Sqrt(64f + 2f * 9.81f * 3f), player.GetVelocity().y, 3);
                // While rising it moves as in the air, not as a swimmer, and its combo goes on.
                player.UpdateMotion();
                Assert.True(player.GetVelocity().y > 10f);
                Assert.Equal(1, DoubleJump.MultiJumpCombo);
                // A creature under water jumps as the game has it.
                Assert.False(DoubleJump.MultiJump(body.AddComponent<Character>(), 10f));
            }
            finally
            {
                Object.Destroy(body);
                (Player.m_localPlayer, DoubleJump.MultiJumpCombo) = (local, combo);
            }
        }
    }
}
