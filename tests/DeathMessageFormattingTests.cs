/*
 * Checks the Discord notice posted when the local player dies. Rich-text tags are stripped from
 * the name, which appears as >>Ann<< inside an ansi code block. A two-star killer is written as ★★
 * and a six-star one as 6★. Die gives the player's last hit a Greydwarf of the given level, runs
 * OnDeath, destroys the killer and returns the latest sent content.
 */
using DiscordBot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DeathMessageFormattingTests
    {
        private static string Die(Player player, int killerLevel)
        {
            Character killer = new GameObject("DeathKiller").AddComponent<Character>();
            try
            {
                (killer.m_name, killer.m_level) = ("Greydwarf", killerLevel);
                player.m_lastHit = new HitData();
                player.m_lastHit.SetAttacker(killer);
                player.OnDeath();
                return Discord.instance.Sent[^1].data.content;
            }
            finally
            {
                Object.Destroy(killer.gameObject);
            }
        }

        [Fact]
        public void DeathNoticeSetsThePlayerApartAndKeepsStarRunsShort()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = new GameObject("DeathPlayer").AddComponent<Player>();
            try
            {
                Player.m_localPlayer = player;
                player.m_playerName = "<b>Ann</b>";
                // Level 3 is two stars and level 7 is six.
                Assert.Equal("```ansi\n>>Ann<< was slain by Greydwarf ★★.\n```", Die(player, 3));
                Assert.Equal("```ansi\n>>Ann<< was slain by Greydwarf 6★.\n```", Die(player, 7));
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
