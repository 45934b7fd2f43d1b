// Stand-in for the DiscordConnector plug-in: what it does when a player joins or dies, the messages
// it posts (kept in DiscordExecuteWebhook.Sent, since no Discord server can be reached) and its
// patches on the game that feed them.
using System.Collections.Generic;
using HarmonyLib;

namespace DiscordConnector
{
    public class Webhook
    {
        public enum Event
        {
            ServerStart,
            ServerStop,
            PlayerJoin,
            PlayerLeave,
            PlayerDeath,
            PlayerShout,
            PlayerFirstShout
        }
    }

    public class DiscordField
    {
        public string name;
        public string value;
    }

    public class DiscordEmbed
    {
        public string title;
        public string description;
        public List<DiscordField> fields = new();
    }

    public class DiscordExecuteWebhook
    {
        // What was posted, in order, with the event it was posted for.
        public static readonly List<(Webhook.Event ev, DiscordExecuteWebhook payload)> Sent = new();

        public string username = "Valheim";
        public string content;
        public List<DiscordEmbed> embeds;

        public void SendFor(Webhook.Event ev) => Sent.Add((ev, this));
    }

    public static class DiscordApi
    {
        public static void SendMessage(Webhook.Event ev, string message) => new DiscordExecuteWebhook { content = message }.SendFor(ev);

        public static void SendMessageWithFields(Webhook.Event ev, string content, List<KeyValuePair<string, string>> fields)
        {
            DiscordEmbed embed = new() { description = content };
            foreach (KeyValuePair<string, string> field in fields) embed.fields.Add(new DiscordField { name = field.Key, value = field.Value });
            new DiscordExecuteWebhook { embeds = new List<DiscordEmbed> { embed } }.SendFor(ev);
        }
    }

    public static class Handlers
    {
        // Host names of the players who joined since the server started.
        private static readonly HashSet<string> joinedPlayers = new();

        public static void Join(ZNetPeer peer)
        {
            if (!joinedPlayers.Add(peer.m_socket.GetHostName())) return;
            DiscordApi.SendMessage(Webhook.Event.PlayerJoin, peer.m_playerName + " has joined the game");
        }

        public static void Death(ZNetPeer peer)
        {
            if (Plugin.StaticConfig.CollectStatsEnabled && Plugin.StaticConfig.StatsDeathEnabled)
                Plugin.StaticDatabase.InsertSimpleStatRecord(Plugin.StaticDatabase.DeathCollection, peer.m_playerName, peer.m_socket.GetHostName(), peer.m_refPos);
            DiscordApi.SendMessage(Webhook.Event.PlayerDeath, peer.m_playerName + " has died");
        }
    }
}

namespace DiscordConnector.Patches
{
    internal class ZNetPatches
    {
        // The server notes a player once the player's peer info has been taken.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        internal class PeerInfo
        {
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                ZNetPeer peer = __instance.GetPeers().Find(candidate => candidate.m_rpc == rpc);
                if (__instance.IsServer() && peer != null && peer.IsReady()) Handlers.Join(peer);
            }
        }

        // The server sees a player's death in the death message the player's client routes to everyone.
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        internal class DeathRpc
        {
            private static readonly int OnDeath = "OnDeath".GetStableHashCode();

            private static void Prefix(ZRoutedRpc.RoutedRPCData data)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || data.m_methodHash != OnDeath) return;
                ZNetPeer peer = ZNet.instance.GetPeers().Find(candidate => candidate.m_uid == data.m_senderPeerID);
                if (peer != null) Handlers.Death(peer);
            }
        }
    }
}
