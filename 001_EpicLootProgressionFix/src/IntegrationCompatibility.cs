/*
 * Gates each connection on two checks made during the handshake: server and client exchange their
 * optional integration capability strings, and the client sends its plugin report, which only the
 * server evaluates. Harmony hooks attach per-connection RPC handlers when a peer connects, send
 * the data when the handshake starts, hold back peer info until the checks have passed, and forget
 * a connection on disconnect or shutdown. Results are kept in two sets keyed by the connection's
 * ZRpc. On a client, a refusal text waits in reason until the connect-failure screen appends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Exchanges the optional integration capabilities and the client's plugin
/// report during the connection handshake. A peer that does not match is
/// refused, and the client shows the reason with the connection error.
/// </summary>
internal static class IntegrationCompatibility
{
    private const string CapabilitiesRpc =
        "valheim.epiclootprogressionfix.integrations.1";
    private const string RefusalRpc =
        "valheim.epiclootprogressionfix.integration-refusal.1";
    private const string PluginsRpc =
        "valheim.epiclootprogressionfix.client-plugins.1";

    /// <summary>
    /// Connections whose capability string matched exactly; AllowPeer requires membership on both
    /// server and client.
    /// </summary>
    private static readonly HashSet<ZRpc> matched = new();
    /// <summary>
    /// Server only: connections whose plugin report showed no difference from the server's own.
    /// </summary>
    private static readonly HashSet<ZRpc> samePlugins = new();
    private static ManualLogSource logger;
    /// <summary>
    /// Client-side refusal text waiting for Show; null when nothing is pending.
    /// </summary>
    private static string reason;

    /// <summary>
    /// Open delegate to ZNet's private RPC_Error, called with the ZNet as first argument, so a
    /// local refusal runs the same failure handling as a status sent by the remote side.
    /// </summary>
    private static readonly Action<ZNet, ZRpc, int> SetError =
        AccessTools.MethodDelegate<Action<ZNet, ZRpc, int>>(
            AccessTools.Method(typeof(ZNet), "RPC_Error"),
            null,
            true
        );

    internal static void Initialize(
        IntegrationPatches harmony,
        ManualLogSource log
    )
    {
        logger = log;

        harmony.Patch(
            AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            null,
            new HarmonyMethod(
                typeof(IntegrationCompatibility),
                nameof(Register)
            )
        );
        // First priority puts these prefixes ahead of other handshake prefixes; when Exchange
        // returns false, the game's own handshake is skipped.
        foreach (var method in new[] { "RPC_ServerHandshake", "RPC_ClientHandshake" })
            harmony.Patch(
                AccessTools.Method(typeof(ZNet), method),
                new HarmonyMethod(
                    typeof(IntegrationCompatibility),
                    nameof(Exchange)
                ) { priority = Priority.First }
            );
        harmony.Patch(
            AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
            new HarmonyMethod(
                typeof(IntegrationCompatibility),
                nameof(AllowPeer)
            ) { priority = Priority.First }
        );
        harmony.Patch(
            AccessTools.Method(typeof(ZNet), "Disconnect"),
            null,
            new HarmonyMethod(
                typeof(IntegrationCompatibility),
                nameof(Disconnected)
            )
        );
        harmony.Patch(
            AccessTools.Method(typeof(ZNet), "Shutdown"),
            new HarmonyMethod(
                typeof(IntegrationCompatibility),
                nameof(Clear)
            )
        );
        // Last priority makes this postfix run after the other postfixes of ShowConnectError, so
        // the reason is appended to the text they leave.
        harmony.Patch(
            AccessTools.Method(typeof(FejdStartup), "ShowConnectError"),
            null,
            new HarmonyMethod(
                typeof(IntegrationCompatibility),
                nameof(Show)
            ) { priority = Priority.Last }
        );
    }

    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        // A new connection must not inherit a result recorded earlier for the same ZRpc object.
        matched.Remove(peer.m_rpc);
        // A client starts each connection with no pending reason; the server never displays one.
        if (!__instance.IsServer()) reason = null;
        peer.m_rpc.Register<string>(
            CapabilitiesRpc,
            (rpc, payload) => Receive(__instance, rpc, payload)
        );
        // Only the server evaluates plugin reports, so only it listens for them.
        if (__instance.IsServer())
            peer.m_rpc.Register<string>(
                PluginsRpc,
                (rpc, report) => ReceivePlugins(__instance, rpc, report)
            );
        peer.m_rpc.Register<string>(RefusalRpc, (rpc, explanation) =>
        {
            // Accepted only on a client, only from the server peer of this same connection, and
            // only up to 1024 characters; the server's Reject sends at most 800 characters plus a
            // short suffix, which fits.
            if (__instance.IsServer() ||
                !peer.m_server ||
                peer.m_rpc != rpc ||
                explanation == null ||
                explanation.Length > 1024) return;

            // Stored before the error status is set, so Show finds it when the failure screen
            // appears.
            reason = explanation;
            SetError(__instance, rpc, (int)ZNet.ConnectionStatus.ErrorConnectFailed);
            __instance.Disconnect(peer);
        });
    }

    private static ZNetPeer Peer(ZNet network, ZRpc rpc) =>
        network.GetPeers().FirstOrDefault(peer => peer.m_rpc == rpc);

    private static bool Exchange(ZNet __instance, ZRpc rpc)
    {
        // For a connection with no known peer, returning false also skips the game's handshake.
        if (Peer(__instance, rpc) == null) return false;
        if (!Plugin.Ready)
        {
            Reject(
                __instance,
                rpc,
                "Progression Fix could not start. Check the game log before joining."
            );
            return false;
        }

        // A reconnecting client must not inherit approval from the previous
        // attempt while its replacement validation is still unfinished.
        if (__instance.IsServer()) matched.Remove(rpc);
        // Both sides send their capabilities; only the client sends its plugin report, which the
        // server checks in ReceivePlugins.
        rpc.Invoke(CapabilitiesRpc, OptionalIntegrations.Capabilities);
        if (!__instance.IsServer())
            rpc.Invoke(PluginsRpc, ClientPlugins.Report);
        // True lets the original handshake go on; admission is decided later in AllowPeer.
        return true;
    }

    internal static bool Matches(string expected, string received) =>
        string.Equals(expected, received, StringComparison.Ordinal);

    private static void Receive(ZNet network, ZRpc rpc, string payload)
    {
        if (!network ||
            Peer(network, rpc) == null)
            return;
        if (!Plugin.Ready)
        {
            Reject(
                network,
                rpc,
                "Progression Fix could not start. Check the game log before joining."
            );
            return;
        }
        if (!Matches(OptionalIntegrations.Capabilities, payload))
        {
            // Only a payload of at most 16 * 1024 = 16384 characters that begins with "1\n" is
            // described in detail; anything else gets the general sentence alone.
            var details = payload != null &&
                payload.Length <= 16 * 1024 &&
                payload.StartsWith("1\n", StringComparison.Ordinal)
                    ? OptionalIntegrations.DescribeMismatch(payload)
                    : "";
            Reject(
                network,
                rpc,
                "Install matching supported integrations on the server and client." +
                (details.Length == 0 ? "" : "\n" + details)
            );
            return;
        }

        // AllowPeer reads this mark when peer info arrives.
        matched.Add(rpc);
    }

    private static void ReceivePlugins(
        ZNet network,
        ZRpc rpc,
        string report
    )
    {
        if (!network ||
            Peer(network, rpc) == null)
            return;
        // Difference yields null when the reports agree, so the property pattern takes the refusal
        // branch only for a non-null description.
        if (ClientPlugins.Difference(report, logger) is {} difference)
            Reject(network, rpc, difference);
        else
            samePlugins.Add(rpc);
    }

    private static bool AllowPeer(ZNet __instance, ZRpc rpc)
    {
        // Every joining client must finish the same mod comparison, including one
        // using EpicLoot with neither optional integration.
        if (__instance.IsServer() && !samePlugins.Contains(rpc))
        {
            Reject(
                __instance,
                rpc,
                "Your mods don't match this server. " +
                "Start the game with Launch modded in Gale to get the current pack."
            );
            return false;
        }

        // On both sides, admission also needs a capability match for this connection and a started
        // plugin; a client skips the plugin-report check above. Returning false skips the game's
        // RPC_PeerInfo.
        if (Plugin.Ready && matched.Contains(rpc)) return true;

        Reject(
            __instance,
            rpc,
            "Install matching server and client integrations before joining."
        );
        return false;
    }

    /// <summary>
    /// Works on both sides: it logs the full text, sends or stores a shortened copy, then
    /// disconnects, and the Disconnect postfix then drops this connection from both sets.
    /// </summary>
    private static void Reject(ZNet network, ZRpc rpc, string explanation)
    {
        var peer = Peer(network, rpc);
        if (peer == null) return;

        matched.Remove(rpc);
        logger.LogWarning(explanation);

        // The Error RPC carries only a status, so the description travels
        // separately and the status only triggers Valheim's ordinary
        // connection-failure flow.
        var shortMessage = explanation.Length <= 800
            ? explanation
            : explanation.Substring(0, 800) +
              "… See the log for full details.";
        // For the shortening above, a 1000-character explanation becomes its first 800 characters
        // followed by the log hint. The server sends the text before the Error status, so the
        // client has stored it first; a client sets its own status locally.
        if (network.IsServer())
        {
            rpc.Invoke(RefusalRpc, shortMessage);
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorConnectFailed);
        }
        else
        {
            reason = shortMessage;
            SetError(network, rpc, (int)ZNet.ConnectionStatus.ErrorConnectFailed);
        }
        network.Disconnect(peer);
    }

    /// <summary>
    /// As a postfix on ZNet.Disconnect, it runs for every disconnect, including those started by
    /// Reject.
    /// </summary>
    private static void Disconnected(ZNetPeer peer)
    {
        matched.Remove(peer.m_rpc);
        samePlugins.Remove(peer.m_rpc);
    }

    /// <summary>
    /// As a prefix on Shutdown, it drops every connection's results when networking stops.
    /// </summary>
    private static void Clear()
    {
        matched.Clear();
        samePlugins.Clear();
    }

    private static void Show(
        ZNet.ConnectionStatus statusOverride,
        TMP_Text ___m_connectionFailedError)
    {
        // None means no override was given, so the live connection status is used.
        var status = statusOverride == ZNet.ConnectionStatus.None
            ? ZNet.GetConnectionStatus()
            : statusOverride;

        // Nothing is appended while no reason is pending or the status is not a failure.
        if (string.IsNullOrEmpty(reason) ||
            status is ZNet.ConnectionStatus.None
                or ZNet.ConnectionStatus.Connecting
                or ZNet.ConnectionStatus.Connected)
            return;

        ConnectionFailureDetails.Append(___m_connectionFailedError, reason, true);
        // Cleared so the same reason is shown only once.
        reason = null;
    }
}
