// Stand-in for the DiscordConnector plug-in, as the build that registers under the id
// modauthor_b.DiscordConnector (3.1.3); its records live in the bundled LiteDB engine.
using BepInEx;

namespace DiscordConnector
{
    [BepInPlugin("modauthor_b.DiscordConnector", "DiscordConnector", "3.1.3")]
    public class DiscordConnectorPlugin : BaseUnityPlugin
    {
    }
}
