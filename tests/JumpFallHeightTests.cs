/*
 * Checks local-player fall damage as modified by SEMan.ModifyFallDamage, which Fall calls with a
 * base of 30 after setting the highest air altitude. At Jump skill 50, a fall from 5 does nothing,
 * from 20 gives 87.5, and from 40 is capped at 100. A player who is not the local one keeps the
 * base 30.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class JumpFallHeightTests
    {
        private static float Fall(Player player, float from)
        {
            player.m_maxAirAltitude = from;
            float damage = 30f;
            player.GetSEMan().ModifyFallDamage(30f, ref damage);
            return damage;
        }

        [Fact]
        public void FallDamageGrowsFromASafeHeightThatJumpSkillRaises()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("FallingPlayer", typeof(Skills)), other = new GameObject("OtherPlayer", typeof(Skills));
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_skills = body.GetComponent<Skills>();
                player.m_skills.GetSkill(Skills.SkillType.Jump).m_level = 50f;
                // Safe up to 6 m at skill 50; 20 m is 14 m past it, of a 16 m span to full damage.
                Assert.Equal(87.5f, Fall(player, 20f), 3);
                Assert.Equal(0f, Fall(player, 5f));
                Assert.Equal(100f, Fall(player, 40f));
                Player stranger = other.AddComponent<Player>();
                stranger.m_skills = other.GetComponent<Skills>();
                Assert.Equal(30f, Fall(stranger, 20f));
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(body);
                Object.Destroy(other);
            }
        }
    }
}
