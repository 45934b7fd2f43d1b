/*
 * Checks first-join enrollment on a ServerCharacters server. An account listed in enrollments.txt
 * whose selected character has world data for this world gets that character imported and saved
 * under the account and the lowercased name, and its peer stays connected. An enrolled account
 * whose character never played this world gets no files, and its peer is dropped. Join links a
 * client ZNet to the server through a WireLine pair, shakes hands and sends PeerInfo. Turns
 * switches ZNet.instance between the two sides while updating each RPC and stepping a frame. Two
 * fresh GUID accounts are appended to the list; finally deletes their files and restores the list,
 * client state and singletons.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A ServerCharacters server and a client, each with its own ZNet, joined by a line whose
    // packages each side reads in its own turn.
    public class FirstJoinEnrollmentTests
    {
        /// <summary>
        /// The server's world UID; a character needs world data under this key to be imported.
        /// </summary>
        private const long World = 7301;

        [Fact]
        public void AnEnrolledAccountBringsItsCampaignCharacterOnceAndOnlyAfterPlayingThisWorld()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, Game game) = (ZNet.instance, Game.instance);
            bool serverCharacter = ServerCharacters.ClientSide.serverCharacter;
            string saves = Path.Combine(Paths.ConfigPath, "ServerCharacters"), list = Path.Combine(saves, "enrollments.txt");
            Directory.CreateDirectory(saves);
            // The prior list is kept, or null when there was none, so finally can restore it or
            // delete it.
            string listBefore = File.Exists(list) ? File.ReadAllText(list) : null;
            // Fresh GUIDs make each run's accounts unique, so files from earlier runs cannot match
            // them.
            string astrid = System.Guid.NewGuid().ToString("N"), bjorn = System.Guid.NewGuid().ToString("N");
            // The leading newline keeps the first id off an existing unterminated last line.
            File.AppendAllText(list, "\n" + astrid + "\n" + bjorn + "\n");
            GameObject serverWorld = new GameObject("EnrollServer"), first = new GameObject("EnrollClient"), second = new GameObject("EnrollClient");
            try
            {
                ZNet server = serverWorld.AddComponent<ZNet>();
                server.m_worldUID = World;
                // Astrid played this world; the character Bjorn selected never did.
                (ZNetPeer client, ZNetPeer atServer, ZNet clientNet) = Join(server, first, astrid, "Astrid", World);
                // The import leaves a copy under initial-imports, named by the account.
                Assert.True(File.Exists(Path.Combine(saves, "initial-imports", astrid + ".fch")));
                string save = Path.Combine(saves, astrid + "_astrid.fch");
                PlayerProfile kept = new PlayerProfile(null, FileHelpers.FileSource.Legacy);
                Assert.True(ServerCharacters.Shared.LoadPlayerProfileFromBytes(kept, File.ReadAllBytes(save)));
                // The saved profile carries the name and player ID 42 that Join gave it.
                Assert.Equal(("Astrid", 42L), (kept.GetName(), kept.GetPlayerID()));
                Assert.Contains(atServer, server.GetPeers());

                (_, ZNetPeer refused, _) = Join(server, second, bjorn, "Bjorn", 1234);
                Assert.Empty(Directory.GetFiles(saves, bjorn + "*"));
                Assert.False(File.Exists(Path.Combine(saves, "initial-imports", bjorn + ".fch")));
                Assert.DoesNotContain(refused, server.GetPeers());
            }
            finally
            {
                // Only this run's files are removed, matched by their GUID prefix in any
                // subfolder.
                foreach (string file in Directory.GetFiles(saves, "*", SearchOption.AllDirectories))
                    if (Path.GetFileName(file).StartsWith(astrid) || Path.GetFileName(file).StartsWith(bjorn)) File.Delete(file);
                if (listBefore == null) File.Delete(list);
                else File.WriteAllText(list, listBefore);
                ServerCharacters.ClientSide.serverCharacter = serverCharacter;
                foreach (GameObject gameObject in new[] { serverWorld, first, second }) Object.Destroy(gameObject);
                (ZNet.instance, Game.instance) = (net, game);
            }
        }

        // A client whose selected character has played the given world connects, shakes hands and
        // announces itself; then both sides take turns reading the line and running their frames.
        private static (ZNetPeer Client, ZNetPeer AtServer, ZNet ClientNet) Join(ZNet server, GameObject machine, string account, string name, long played)
        {
            (WireLine toServer, WireLine toClient) = WireLine.Pair("Steam_" + account);
            ZNet clientNet = machine.AddComponent<ZNet>();
            clientNet.m_isServer = false;
            Game game = machine.AddComponent<Game>();
            game.m_playerProfile = new PlayerProfile(name.ToLower()) { m_playerName = name, m_playerID = 42L, m_playerData = new byte[] { 1, 2, 3 } };
            // An m_worldData entry under the given UID is what marks the character as having
            // played that world.
            game.m_playerProfile.m_worldData[played] = new PlayerProfile.WorldPlayerData();
            game.m_playerProfile.Save();
            ZNetPeer atServer = new ZNetPeer(toClient, false), client = new ZNetPeer(toServer, true);
            // ZNet.instance is switched before each OnNewConnection so each side sets up its peer
            // under its own ZNet.
            ZNet.instance = server;
            server.OnNewConnection(atServer);
            ZNet.instance = clientNet;
            clientNet.OnNewConnection(client);
            client.m_rpc.Invoke("ServerHandshake");
            // One turn lets the server read the handshake and the client read the reply.
            Turns(server, atServer, clientNet, client, 1);
            // Handshake answered, the client announces itself.
            ZPackage info = new ZPackage();
            info.Write(77L);
            info.Write(name);
            client.m_rpc.Invoke("PeerInfo", info);
            // Five more turns give the enrollment exchange room to finish before the results are
            // checked.
            Turns(server, atServer, clientNet, client, 5);
            return (client, atServer, clientNet);
        }

        private static void Turns(ZNet server, ZNetPeer atServer, ZNet clientNet, ZNetPeer client, int turns)
        {
            // Within each turn, the server reads first and the client second, each with its own
            // ZNet as the instance.
            for (int turn = 0; turn < turns; turn++)
            {
                ZNet.instance = server;
                atServer.m_rpc.Update(0.02f);
                Frames.Step();
                ZNet.instance = clientNet;
                client.m_rpc.Update(0.02f);
                Frames.Step();
            }
        }
    }
}
