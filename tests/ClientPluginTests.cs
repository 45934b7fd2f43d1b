/*
 * Tests the server's client-plugin gate by letting one ZNet act as server and walking a fresh peer
 * through the connection by hand. Join registers the refusal handler first, then invokes the
 * handshake, the plugin report and PeerInfo in that order, so any refusal sent while it runs is
 * kept. Admission is judged afterward from the peer's state on both sides. The test saves ZNet's
 * singleton and its static connection status, restores both at the end, and deletes the
 * client-plugins.txt it writes.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ClientPluginTests
    {
        // Plays the client's end of one connection: it starts the handshake, sends its plugin
        // report and its peer info, and keeps the refusal text the server sends it.
        private static string Join(ZNet server, string report, out bool admitted)
        {
            ZNetPeer client = new ZNetPeer(new ZSteamSocket("client"), false);
            server.OnNewConnection(client);
            string refusal = null;
            // Registered before any invoke because the refusal arrives while Join runs, and a
            // handler added later would miss it.
            client.m_rpc.Register<string>("valheim.epiclootprogressionfix.integration-refusal.1", (rpc, text) => refusal = text);
            client.m_rpc.Invoke("ServerHandshake");
            client.m_rpc.Invoke("valheim.epiclootprogressionfix.client-plugins.1", report);
            ZPackage info = new ZPackage();
            info.Write(7L);
            info.Write("Client");
            client.m_rpc.Invoke("PeerInfo", info);
            // A refused peer fails at least one of these two checks.
            admitted = client.IsReady() && server.GetPeers().Contains(client);
            return refusal;
        }

        [Fact]
        public void ServerAdmitsMatchingClientAndNamesEachDifference()
        {
            Assert.NotNull(StartedPlugin.Plugin);
            ZNet previous = ZNet.instance;
            ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
            ZNet server = new GameObject("server").AddComponent<ZNet>();
            string list = Path.Combine(Paths.ConfigPath, "client-plugins.txt");
            try
            {
                // Without client-plugins.txt only this plugin's own line is compared.
                Assert.Null(Join(server, ClientPlugins.Report, out bool admitted));
                Assert.True(admitted);
                // Only this plugin's own id|version pair is changed to 1.0.0, so the refusal names
                // exactly one difference, with the server's version in parentheses.
                string refusal = Join(server, ClientPlugins.Report.Replace(Plugin.Id + "|" + Plugin.Version, Plugin.Id + "|1.0.0"), out admitted);
                Assert.False(admitted);
                Assert.EndsWith("Different versions: EpicLoot Progression Fix 1.0.0 (server 1.45.2).", refusal);

                // With the list, each listed plugin must be there in the listed version.
                File.WriteAllLines(list, new[] { "# pack", "randyknapp.mods.epicloot|0.15.6", "com.jotunn.jotunn|2.24.3", Plugin.Id + "|" + Plugin.Version });
                // Epic Loot is reported one patch behind and Jotunn is left out, so the refusal
                // holds a Missing part followed by a Different versions part.
                refusal = Join(server, "randyknapp.mods.epicloot|0.15.5\n" + Plugin.Id + "|" + Plugin.Version, out admitted);
                Assert.False(admitted);
                Assert.StartsWith(ClientPlugins.Refusal + " Missing: Jotunn 2.24.3", refusal);
                Assert.EndsWith(". Different versions: Epic Loot 0.15.5 (server 0.15.6).", refusal);
            }
            finally
            {
                File.Delete(list);
                server.Shutdown();
                Object.DestroyImmediate(server.gameObject);
                ZNet.instance = previous;
                // The field is read and written with a null target because it is static; the
                // server's connection run may have changed it.
                AccessTools.Field(typeof(ZNet), "m_connectionStatus").SetValue(null, status);
            }
        }
    }
}
