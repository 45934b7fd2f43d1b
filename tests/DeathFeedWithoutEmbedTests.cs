/*
 * Checks the Discord bot's death-feed formatting. An embed sent to the DeathFeed webhook with a
 * non-blank title is posted as plain content with no embeds: the color tag becomes >>Ann<< inside
 * an ansi code block. A blank title or another webhook keeps the embed, and a death picture's
 * caption gets the same formatting.
 */
using DiscordBot;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DeathFeedWithoutEmbedTests
    {
        [Fact]
        public void DeathFeedEmbedsArePostedAsPlainFormattedMessages()
        {
            _ = StartedPlugin.Plugin;
            Discord bot = Discord.instance;
            bot.SendEmbedMessage(Webhook.DeathFeed, "", "<color=#FF5555>Ann</color> fell", "Ann", "", WebhookRoute.Default);
            (Webhook webhook, WebhookData data) = bot.Sent[^1];
            Assert.Equal((Webhook.DeathFeed, "Ann", "```ansi\n>>Ann<< fell\n```"), (webhook, data.username, data.content));
            Assert.Null(data.embeds);
            // A blank title, or another webhook, keeps the embed.
            bot.SendEmbedMessage(Webhook.DeathFeed, "", " ", "Ann", "", WebhookRoute.Default);
            Assert.NotNull(bot.Sent[^1].data.embeds);
            bot.SendEmbedMessage(Webhook.Notifications, "", "Raid", "Bot", "Trolls", WebhookRoute.Default);
            Assert.Equal("Raid", bot.Sent[^1].data.embeds[0].title);
            // A death picture gets its caption formatted.
            bot.SendImageMessage(Webhook.DeathFeed, "Ann", "<color=#FF5555>Ann</color> drowned", "death.png", WebhookRoute.Default);
            Assert.Equal("```ansi\n>>Ann<< drowned\n```", bot.Sent[^1].data.content);
        }
    }
}
