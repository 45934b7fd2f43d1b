/*
 * Covers two server-side parts of death tracking. The first test connects a peer, takes it through
 * handshake, plugin report and peer info, then routes OnDeath messages as that peer and checks the
 * deaths collection. The second fills the collection around the last finished window, writes state
 * files into the death-leaderboard folder, and runs the report once as a dry run and once for
 * real, checking the console output. Record inserts one death document, and Die builds and routes
 * one death message.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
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
            // A random host name keeps this test's records apart from others in the shared
            // database; the final query filters on it.
            string host = "Steam_" + System.Guid.NewGuid().ToString("N");
            try
            {
                new ZRoutedRpc(true);
                ZNet server = world.AddComponent<ZNet>();
                ZNetPeer peer = new ZNetPeer(new ZSteamSocket(host), false);
                // The peer goes through handshake, the client plugin report and peer info, which
                // names player 41 as Ann, before any death is sent.
                server.OnNewConnection(peer);
                peer.m_rpc.Invoke("ServerHandshake");
                peer.m_rpc.Invoke("valheim.epiclootprogressionfix.client-plugins.1", ClientPlugins.Report);
                ZPackage info = new ZPackage();
                info.Write(41L);
                info.Write("Ann");
                // The read position goes back to 0 so the receiver reads the package from its
                // start.
                info.SetPos(0);
                peer.m_rpc.Invoke("PeerInfo", info);
                peer.m_characterID = new ZDOID(41L, 1);

                Die(peer, peer.m_characterID, HitData.HitType.Fall);
                // A second death for the same character adds no record, so only one Fall is
                // expected.
                Die(peer, peer.m_characterID, HitData.HitType.Fall);
                // A message about someone else's character is not this peer's death.
                Die(peer, new ZDOID(99L, 1), HitData.HitType.Burning);
                // Respawned as a new character, Ann drowns.
                peer.m_characterID = new ZDOID(41L, 2);
                Die(peer, peer.m_characterID, HitData.HitType.Drowning);

                // Only records with this run's host ID are read. The expected sequence is the
                // first fall, then the drowning, each with a cause: key and a readable name.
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

        // Each frame on a dedicated server ticks the daily report: the finished window's deaths are
        // ranked by player and by cause; without a webhook nothing is sent and the failure is logged.
        [Fact]
        public void TheDedicatedServerReportsThePreviousWindowsDeaths()
        {
            _ = StartedPlugin.Plugin;
            ZNet net = ZNet.instance;
            // Both fields are private statics read by reflection: Tick clears nextCheckUtc to
            // force a check and polls running until the worker finishes.
            var next = AccessTools.Field(typeof(DeathLeaderboard), "nextCheckUtc");
            var running = AccessTools.Field(typeof(DeathLeaderboard), "running");
            object nextBefore = next.GetValue(null);
            bool dryRun = Plugin.DeathLeaderboardDryRun.Value;
            TextWriter console = System.Console.Out;
            StringWriter log = new StringWriter();
            GameObject world = new GameObject("ReportWorld");
            // A random world ID names this run's state files, and the finally block deletes the
            // files by that prefix.
            long worldId = System.Random.Shared.NextInt64(1, long.MaxValue);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string directory = Path.Combine(Paths.BepInExRootPath, "death-leaderboard");
            var records = DiscordConnector.Plugin.StaticDatabase.db.GetCollection("deaths");
            try
            {
                ZNet server = world.AddComponent<ZNet>();
                server.m_isDedicated = true;
                server.m_worldUID = worldId;
                // end comes from LatestDeadline for the current time, and every record time below
                // is set relative to it.
                DateTime end = DeathLeaderboard.LatestDeadline(DateTime.UtcNow);
                // The server has recorded deaths for three days, up to the last finished window.
                string since = "{\"RecordingSinceUtc\":\"" + end.AddDays(-3).ToString("O") + "\",\"CompletedUtc\":\"" + end.AddDays(-1).ToString("O") + "\"}";
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, worldId + "-preview.dat"), since);
                File.WriteAllText(Path.Combine(directory, worldId + "-killers-preview.dat"), since);
                // Inside the window Ann has two Troll deaths and Bob one Greydwarf death. That
                // gives player counts of Ann 2 and Bob 1, and killer counts of Troll 2 and
                // Greydwarf 1.
                Record(records, "Ann" + tag, "a" + tag, end.AddHours(-2), "creature:Troll", "Troll");
                Record(records, "Ann" + tag, "a" + tag, end.AddHours(-5), "creature:Troll", "Troll");
                Record(records, "Bob" + tag, "b" + tag, end.AddHours(-1), "creature:Greydwarf", "Greydwarf");
                // Before the window and after it: neither counts.
                Record(records, "Bob" + tag, "b" + tag, end.AddHours(-30), "creature:Troll", "Troll");
                Record(records, "Bob" + tag, "b" + tag, end.AddMinutes(1), "creature:Troll", "Troll");
                // A synchronized writer guards the log against writes from the report worker while
                // the test reads it.
                System.Console.SetOut(TextWriter.Synchronized(log));

                Plugin.DeathLeaderboardDryRun.Value = true;
                Tick(next, running);
                Assert.Contains("Ann" + tag + ": 2", log.ToString());
                Assert.Contains("Bob" + tag + ": 1", log.ToString());
                Assert.Contains("Player death leaderboard previewed for " + end.ToString("O"), log.ToString());
                Assert.Contains("Killer leaderboard previewed for " + end.ToString("O"), log.ToString());
                // Troll: 2 must come before Greydwarf: 1 after the killers heading, with no
                // backtick between them, so both lines sit in one block ranked from most deaths
                // down.
                Assert.Matches(@"What kills us[^`]*Troll: 2\n[^`]*Greydwarf: 1\n", log.ToString());

                // A real report needs the connector's webhook; none is set, so nothing is posted.
                Plugin.DeathLeaderboardDryRun.Value = false;
                // The non-preview state file gets the same dates, so the real report also finds
                // the window open.
                File.WriteAllText(Path.Combine(directory, worldId + ".dat"), since);
                Tick(next, running);
                Assert.Contains("Player death leaderboard failed: Configure a valid DiscordConnector primary Discord webhook", log.ToString());
                Assert.DoesNotContain("leaderboard delivered", log.ToString());
            }
            finally
            {
                System.Console.SetOut(console);
                Plugin.DeathLeaderboardDryRun.Value = dryRun;
                next.SetValue(null, nextBefore);
                // Records are removed by the tag in their names, and files by the world-ID prefix,
                // so other data stays in place.
                records.DeleteMany(LiteDB.Query.Contains("Name", tag));
                foreach (string file in Directory.GetFiles(directory, worldId + "*"))
                    File.Delete(file);
                Object.Destroy(world);
                ZNet.instance = net;
            }
        }

        /// <summary>
        /// Inserts one death document with the fields both tests read; the position is always zero.
        /// </summary>
        private static void Record(LiteDB.ILiteCollection<BsonDocument> records, string name, string host, DateTime date, string key, string cause)
        {
            records.Insert(new BsonDocument
            {
                ["Name"] = name, ["PlayerId"] = host, ["Date"] = date, ["X"] = 0.0, ["Y"] = 0.0, ["Z"] = 0.0,
                ["DeathSourceKey"] = key, ["DeathSourceName"] = cause
            });
        }

        // One frame with the check slot free, then waits for the check's worker to finish.
        private static void Tick(System.Reflection.FieldInfo next, System.Reflection.FieldInfo running)
        {
            // DateTime's default lies in the past, so the next frame runs a check.
            next.SetValue(null, default(DateTime));
            Frames.Step();
            // Polls every 10 ms for at most 10 seconds; if the worker is still running then, the
            // log assertions decide the outcome.
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            while ((bool)running.GetValue(null) && DateTime.UtcNow < limit)
                System.Threading.Thread.Sleep(10);
        }

        private static void Die(ZNetPeer peer, ZDOID character, HitData.HitType cause)
        {
            // The message goes to everybody and targets the character's ZDO, with the peer as
            // sender, and names OnDeath by its stable hash.
            ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData
            {
                m_senderPeerID = peer.m_uid, m_targetPeerID = ZRoutedRpc.Everybody, m_targetZDO = character, m_methodHash = "OnDeath".GetStableHashCode()
            };
            // The parameters follow the client broadcast: marker, prefab 0 for no creature, hit
            // type, and 0 damage kinds.
            ZRpc.Serialize(new object[] { DeathAttribution.Marker, 0, (int)cause, 0 }, ref data.m_parameters);
            ZPackage message = new ZPackage();
            data.Serialize(message);
            message.SetPos(0);
            peer.m_rpc.Invoke("RoutedRPC", message);
        }
    }
}
