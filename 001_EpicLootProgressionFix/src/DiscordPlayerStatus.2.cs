/*
 * Reaches DiscordBot's gateway client through reflected fields and patches three methods that
 * share static state. The dispatch postfix records which socket finished READY or RESUMED. The
 * close prefix stops all further updates if Discord drops the connection within five seconds of a
 * status. A postfix on ZNet.SendPlayerList builds the status text and enqueues a presence payload.
 * Sends are limited to one every 15 seconds and are skipped when the text is unchanged. Initialize
 * must succeed first, because every hook dereferences the fields it fills.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Shows the online count and character names as DiscordBot's Discord
    // status, sent through DiscordBot's own gateway queue.
    internal static class DiscordPlayerStatus
    {
        /// <summary>
        /// These are resolved once in Initialize and checked there. gatewayQueue is covered by the
        /// enqueue check, since enqueue is null whenever gatewayQueue is.
        /// </summary>
        private static FieldInfo gatewayInstance, gatewaySocket, gatewayConnected, gatewayQueue;
        private static MethodInfo enqueue;
        private static ManualLogSource log;
        /// <summary>
        /// This is the socket current at the last READY or RESUMED. SendStatus sends only while the
        /// gateway still holds this same object, so a socket whose session has not reached READY or
        /// RESUMED gets nothing.
        /// </summary>
        private static object sessionSocket;
        /// <summary>
        /// The last text actually enqueued. Null forces the next call to send.
        /// </summary>
        private static string sentStatus;
        /// <summary>
        /// Nothing resets this flag, so once an error or an early close sets it, no status is sent
        /// for the rest of the process.
        /// </summary>
        private static bool stopped;
        /// <summary>
        /// Negative infinity lets the first SendStatus pass the interval check, and it keeps
        /// ConnectionClosed from ever treating a close as caused by a status.
        /// </summary>
        private static float sentAt = float.NegativeInfinity;
        private const float MinimumInterval = 15f;

        internal static void Initialize(Harmony harmony, ManualLogSource logger)
        {
            if (!PluginIds.TryGet("RustyMods.DiscordBot", out PluginInfo plugin)) return;
            Type gateway = plugin.Instance.GetType().Assembly.GetType("DiscordBot.DiscordGatewayClient");
            gatewayInstance = AccessTools.Field(gateway, "instance");
            gatewaySocket = AccessTools.Field(gateway, "websocket");
            gatewayConnected = AccessTools.Field(gateway, "isConnected");
            gatewayQueue = AccessTools.Field(gateway, "messageQueue");
            enqueue = gatewayQueue == null ? null : AccessTools.Method(gatewayQueue.FieldType, "Enqueue");

            MethodInfo ready = AccessTools.Method(gateway, "HandleDispatchEvent");
            MethodInfo closed = AccessTools.Method(gateway, "OnWebSocketClose");
            // gatewayConnected must be a bool because SendStatus unboxes it with a direct cast.
            if (gatewayInstance == null || gatewaySocket == null || gatewayConnected?.FieldType != typeof(bool) || enqueue == null || ready == null || closed == null)
                throw new InvalidOperationException("DiscordBot gateway API changed.");

            log = logger;
            harmony.Patch(ready, postfix: new HarmonyMethod(typeof(DiscordPlayerStatus), nameof(SessionStarted)));
            harmony.Patch(closed, prefix: new HarmonyMethod(typeof(DiscordPlayerStatus), nameof(ConnectionClosed)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "SendPlayerList"),
                postfix: new HarmonyMethod(typeof(DiscordPlayerStatus), nameof(SendStatus)));
            logger.LogInfo("DiscordBot's Discord status shows the online count and character names.");
        }

        /// <summary>
        /// __0 is the dispatch event name. READY starts a new session, so the cached text is
        /// cleared to force a resend. RESUMED keeps sentStatus, so identical text is not sent
        /// again.
        /// </summary>
        private static void SessionStarted(object __instance, string __0)
        {
            if (__0 != "READY" && __0 != "RESUMED") return;
            sessionSocket = gatewaySocket.GetValue(__instance);
            if (__0 == "READY") sentStatus = null;
        }

        private static void ConnectionClosed()
        {
            // Age is measured from the last sent status. If a status went out at 100.0 s and the
            // close arrives at 102.3 s, the age is 2.3 and updates stop. Before any send, the age
            // is infinite and the method returns.
            float age = Time.realtimeSinceStartup - sentAt;
            if (stopped || age > 5f) return;

            stopped = true;
            log.LogError(string.Format(
                "Discord closed DiscordBot's connection {0:0.0} seconds after a player status; ",
                age) + "the status stays as it is until the server restarts.");
        }

        /// <summary>
        /// Each name has control and whitespace characters turned into spaces and is then trimmed;
        /// an empty result becomes "Unnamed". Names are sorted case-insensitively, with ordinal
        /// order breaking ties, so the same players always give the same text and a reordered list
        /// does not look like a change. Names are then dropped from the end until the text fits 128
        /// characters. For example, "3 online: Alice, Bob +1 more". If not even one name fits, the
        /// result is "3 online: +3 more".
        /// </summary>
        private static string StatusText(System.Collections.Generic.List<ZNet.PlayerInfo> players)
        {
            if (players.Count == 0) return "Nobody online";

            string[] names = players
                .Select(player => new string((player.m_name ?? "").Select(character =>
                    char.IsControl(character) || char.IsWhiteSpace(character) ? ' ' : character).ToArray()).Trim())
                .Select(name => name.Length == 0 ? "Unnamed" : name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(name => name, StringComparer.Ordinal).ToArray();

            string prefix = players.Count + " online: ";
            for (int shown = names.Length; shown > 0; shown--)
            {
                int hidden = names.Length - shown;
                string text = prefix + string.Join(", ", names.Take(shown)) +
                    (hidden == 0 ? "" : " +" + hidden + " more");
                if (text.Length <= 128) return text;
            }
            return prefix + "+" + names.Length + " more";
        }

        /// <summary>
        /// The cheap interval check comes first. sentAt moves only on a real send, so a call
        /// skipped here is not retried until ZNet sends the player list again.
        /// </summary>
        private static void SendStatus(ZNet __instance)
        {
            if (stopped || Time.realtimeSinceStartup - sentAt < MinimumInterval) return;
            try
            {
                string text = StatusText(__instance.GetPlayerList());
                if (text == sentStatus) return;

                object gateway = gatewayInstance.GetValue(null);
                // There is no send while disconnected, or while the gateway holds a socket other
                // than the one that reached READY or RESUMED.
                if (gateway == null || !(bool)gatewayConnected.GetValue(gateway) ||
                    gatewaySocket.GetValue(gateway) != sessionSocket) return;

                // Discord gateway opcode 3 is a presence update. Activity type 4 is a custom
                // status, and its state carries the text.
                var status = new { op = 3, d = new { since = (long?)null,
                    activities = new[] { new { name = "Custom Status", type = 4, state = text } },
                    status = "online", afk = false } };
                enqueue.Invoke(gatewayQueue.GetValue(gateway), new object[] { status, false });
                sentStatus = text;
                sentAt = Time.realtimeSinceStartup;
            }
            catch (Exception error)
            {
                // Any failure disables updates for good. GetBaseException unwraps the
                // TargetInvocationException that reflective calls wrap around the real error.
                stopped = true;
                log.LogError("Discord player status failed: " + error.GetBaseException().Message);
            }
        }
    }
}
