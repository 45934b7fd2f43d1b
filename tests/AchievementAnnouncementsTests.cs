/*
 * Checks that an achievement is posted to the Discord chat webhook once per achievement, and only
 * when it is unlocked with synchronization. The test fakes a client session (a ZNet that is not a
 * server with one peer, a Game with a profile, a local player named Ann), adds an Achievements
 * component, unlocks through a local helper and counts the bot's Sent messages. The game's static
 * instances are saved first and restored in finally, so later tests see them unchanged.
 */
using DiscordBot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AchievementAnnouncementsTests
    {
        [Fact]
        public void EachNewAchievementIsAnnouncedOnceAndOnlyWhenSynchronized()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Game game, Player local) = (ZNet.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("AchievementWorld");
            Player player = new GameObject("AchievementPlayer").AddComponent<Player>();
            Discord bot = Discord.instance;
            try
            {
                world.AddComponent<ZNet>().m_isServer = false;
                ZNet.instance.OnNewConnection(new ZNetPeer(new ZSteamSocket("achievements"), true));
                world.AddComponent<Game>().m_playerProfile = new PlayerProfile("ann");
                (Player.m_localPlayer, player.m_playerName) = (player, "Ann");
                Achievements achievements = world.AddComponent<Achievements>();
                Achievement Unlock(string id, bool synchronize)
                {
                    Achievement achievement = new Achievement { m_id = id, m_name = "Lumberjack " + id, m_description = "Chop a\\n tree" };
                    achievements.AchievementEvent(achievement, synchronize);
                    return achievement;
                }
                // Counting from the list's current length keeps messages from earlier tests out of
                // the checks.
                int before = bot.Sent.Count;
                Achievement first = Unlock("wood", true);
                Assert.Equal((Webhook.Chat, "Ann"), (bot.Sent[^1].webhook, bot.Sent[^1].data.username));
                // The description holds a literal backslash and n, which the announcement drops,
                // so Chop a\n tree becomes [Chop a tree]; the line is wrapped in an ansi code
                // block.
                Assert.Equal("```ansi\nAnn earned the achievement \"Lumberjack wood\" [Chop a tree]\n```", bot.Sent[^1].data.content);
                // The same achievement again, or one unlocked without synchronizing (a retroactive unlock), is not announced.
                achievements.AchievementEvent(first, true);
                Unlock("stone", false);
                // Only the first wood unlock is counted: the repeated wood event and the
                // unsynchronized stone unlock added nothing.
                Assert.Equal(before + 1, bot.Sent.Count);
                Unlock("iron", true);
                // A new synchronized achievement is still announced after the skipped ones.
                Assert.Equal(before + 2, bot.Sent.Count);
            }
            finally
            {
                (ZNet.instance, Game.instance, Player.m_localPlayer) = (net, game, local);
                Object.Destroy(world);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
