using System.Linq;
using DiscordConnector;
using LiteDB;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class DeathLeaderboardTests
    {
        // A client's death message reaches the server once per character, recorded with what killed them.
        [Fact]
        public void TheServerRecordsEachCharactersDeathWithItsCause()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZRoutedRpc routes) = (ZNet.instance, ZRoutedRpc.instance);
            GameObject world = new GameObject("LeaderboardWorld");
            string host = "Steam_" + System.Guid.NewGuid().ToString("N");
            try
            {
                new ZRoutedRpc(true);
                ZNet server = world.AddComponent<ZNet>();
                ZNetPeer peer = new ZNetPeer(new ZSteamSocket(host), false);
                server.OnNewConnection(peer);
                peer.m_rpc.Invoke("ServerHandshake");
                peer.m_rpc.Invoke("valheim.epiclootprogressionfix.client-plugins.1", ClientPlugins.Report);
                ZPackage info = new ZPackage();
                info.Write(41L);
                info.Write("Ann");
                info.SetPos(0);
                peer.m_rpc.Invoke("PeerInfo", info);
                peer.m_characterID = new ZDOID(41L, 1);

                Die(peer, peer.m_characterID, HitData.HitType.Fall);
                Die(peer, peer.m_characterID, HitData.HitType.Fall);
                // A message about someone else's character is not this peer's death.
                Die(peer, new ZDOID(99L, 1), HitData.HitType.Burning);
                // Respawned as a new character, Ann drowns.
                peer.m_characterID = new ZDOID(41L, 2);
                Die(peer, peer.m_characterID, HitData.HitType.Drowning);

                BsonDocument[] deaths = DiscordConnector.Plugin.StaticDatabase.db.GetCollection("deaths").FindAll()
                    .Where(document => document["PlayerId"].AsString == host).ToArray();
                Assert.Equal(new[] { ("Ann", "cause:Fall", "Falling"), ("Ann", "cause:Drowning", "Drowning") },
                    deaths.Select(document => (document["Name"].AsString, document["DeathSourceKey"].AsString, document["DeathSourceName"].AsString)));
            }
            finally
            {
                Object.Destroy(world);
                (ZNet.instance, ZRoutedRpc.instance) = (net, routes);
            }
        }

        private static void Die(ZNetPeer peer, ZDOID character, HitData.HitType cause)
        {
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData
            {
                m_senderPeerID = peer.m_uid, m_targetPeerID = ZRoutedRpc.Everybody, m_targetZDO = character, m_methodHash = "OnDeath".GetStableHashCode()
            };
            ZRpc.Serialize(new object[] { DeathAttribution.Marker, 0, (int)cause, 0 }, ref data.m_parameters);
            ZPackage message = new ZPackage();
            data.Serialize(message);
            message.SetPos(0);
            peer.m_rpc.Invoke("RoutedRPC", message);
        }
    }
}
