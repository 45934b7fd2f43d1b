// Stand-in for the DiscordConnector plug-in as it registers under nwesterhausen.DiscordConnector
// (3.2.0): its settings, its records database (the LiteDB engine it bundles, whose public types
// this assembly forwards) and its Harmony patches on the game.
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

[assembly: TypeForwardedTo(typeof(LiteDB.BsonDocument))]
[assembly: TypeForwardedTo(typeof(LiteDB.BsonValue))]
[assembly: TypeForwardedTo(typeof(LiteDB.BsonAutoId))]
[assembly: TypeForwardedTo(typeof(LiteDB.Engine.FileOrigin))]

namespace DiscordConnector
{
    [BepInPlugin("nwesterhausen.DiscordConnector", "Valheim Discord Connector", "3.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static PluginConfig StaticConfig;
        public static Records.Database StaticDatabase;

        public void Awake()
        {
            StaticConfig = new PluginConfig(Config);
            StaticDatabase = new Records.Database(Path.Combine(Paths.ConfigPath, "DiscordConnector", "records.db"));
            new Harmony("nwesterhausen.DiscordConnector").PatchAll(typeof(Plugin).Assembly);
        }
    }

    public class WebhookEntry
    {
        private readonly ConfigEntry<string> url;

        public WebhookEntry(ConfigEntry<string> url) => this.url = url;

        public string Url => url.Value;
    }

    public class PluginConfig
    {
        private readonly ConfigEntry<bool> collectStats, statsDeath;

        public PluginConfig(ConfigFile config)
        {
            PrimaryWebhook = new WebhookEntry(config.Bind("Main", "Webhook URL", "", "The Discord webhook that messages are posted to."));
            collectStats = config.Bind("Toggles.Stats", "Collect stats", true, "Keeps player statistics in the records database.");
            statsDeath = config.Bind("Toggles.Stats", "Deaths", true, "Counts player deaths.");
        }

        public WebhookEntry PrimaryWebhook { get; }

        public bool CollectStatsEnabled => collectStats.Value;

        public bool StatsDeathEnabled => statsDeath.Value;
    }
}
