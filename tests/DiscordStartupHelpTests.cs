using DiscordBot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordStartupHelpTests
    {
        [Fact]
        public void StartupPostsNoHelpAnnouncement()
        {
            _ = StartedPlugin.Plugin;
            Discord bot = Discord.instance;
            // The host already ran Start on the first frame; a second start posts nothing either.
            Assert.DoesNotContain(bot.Sent, sent => sent.data.content?.Contains("!help") == true);
            int before = bot.Sent.Count;
            bot.Start();
            Assert.Equal(before, bot.Sent.Count);
            // Other notifications still go out.
            bot.SendMessage(Webhook.Notifications, "Valheim", "Server is online.", null, WebhookRoute.Default);
            Assert.Equal(before + 1, bot.Sent.Count);
        }
    }
}
