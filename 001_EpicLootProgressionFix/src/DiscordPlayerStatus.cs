/*
 * Publishes the server's online player count and names as the bot's custom status over the bot's
 * own gateway connection. Harmony patches hook four points in the bot. The dispatch handler adopts
 * the socket of each READY or RESUMED session, and the disconnect routine ends that session and
 * may schedule backoff. The send coroutine method lets this code wrap its own requests, and the
 * coroutine's MoveNext times the real SendAsync call. Each player-list broadcast enqueues at most
 * one request, which the wrapper re-checks and fills in when the bot's queue actually runs it.
 * Static fields shared by these hooks carry the sent text, send time, retry time, failure count,
 * and the pending and last requests.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class DiscordPlayerStatus
{
  /// <summary>
  /// Opt-in serialization writes only op and d, so the queued object serializes as
  /// {"op":3,"d":...}. The internal fields carry this request's bookkeeping through queueing,
  /// sending and failure.
  /// </summary>
  [JsonObject(MemberSerialization.OptIn)]
  private sealed class PresenceRequest
  {
    [JsonProperty("op")] public int Opcode => 3;
    [JsonProperty("d")] public object Data;
    internal readonly ClientWebSocket Socket;
    internal string Text;
    internal Task SendTask;
    /// <summary>
    /// Set when SendAsync is really called, not when the request is queued. ConnectionClosed
    /// measures against it.
    /// </summary>
    internal float StartedAt;
    /// <summary>
    /// Lets Retry count one request's failure only once, even if both the send path and the close
    /// hook report it.
    /// </summary>
    internal bool FailureRecorded;

    internal PresenceRequest(ClientWebSocket socket) => Socket = socket;
  }

  /// <summary>
  /// Also the base of the backoff, 15 * 2^failures capped at MaximumRetryDelay, which gives 30, 60,
  /// 120, 240 and then 300 seconds.
  /// </summary>
  private const float MinimumInterval = 15f;
  /// <summary>
  /// A close within this many seconds after a send starts is blamed on that send. A status still
  /// recorded as sent after this span resets the failure count.
  /// </summary>
  private const float CloseAssociationWindow = 5f;
  private const float MaximumRetryDelay = 300f;

  private static FieldInfo gatewayInstance;
  private static FieldInfo gatewaySocket;
  private static FieldInfo gatewayConnected;
  private static FieldInfo gatewayQueue;
  private static FieldInfo gatewayReconnect;
  private static MethodInfo enqueue;
  private static MethodInfo botToken;
  private static ManualLogSource log;
  private static ClientWebSocket sessionSocket;
  private static string sentStatus;
  /// <summary>
  /// Negative infinity makes now - sentAt infinite, so the first send is never throttled; the same
  /// holds for retryAt below.
  /// </summary>
  private static float sentAt = float.NegativeInfinity;
  private static float retryAt = float.NegativeInfinity;
  private static int failures;
  /// <summary>
  /// The one request in or running through the bot's queue. SendStatus queues nothing while it is
  /// set.
  /// </summary>
  private static PresenceRequest pending;
  private static PresenceRequest lastAttempt;
  /// <summary>
  /// Set only while SendPresence steps the native coroutine, so SendObserved can tell which request
  /// owns the SendAsync it intercepts.
  /// </summary>
  [ThreadStatic] private static PresenceRequest activeSend;

  /// <summary>
  /// Returns quietly when the bot plugin is absent. If the plugin is present but any member is
  /// missing or has another type, it throws before any patch is applied.
  /// </summary>
  internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger)
  {
    if (!PluginIds.TryGet("RustyMods.DiscordBot", out PluginInfo bot)) return;
    var client = bot.Instance.GetType().Assembly.GetType("DiscordBot.DiscordGatewayClient");
    gatewayInstance = AccessTools.Field(client, "instance");
    gatewaySocket = AccessTools.Field(client, "websocket");
    gatewayConnected = AccessTools.Field(client, "isConnected");
    gatewayReconnect = AccessTools.Field(client, "shouldReconnect");
    gatewayQueue = AccessTools.Field(client, "messageQueue");
    enqueue = gatewayQueue == null ? null : AccessTools.Method(gatewayQueue.FieldType, "Enqueue");
    botToken = AccessTools.PropertyGetter(bot.Instance.GetType(), "BOT_TOKEN");
    MethodInfo ready = AccessTools.Method(client, "HandleDispatchEvent");
    MethodInfo close = AccessTools.Method(client, "DisconnectWebSocket");
    MethodInfo sendMethod = AccessTools.Method(client, "SendGatewayMessage",
      new[] { typeof(object) });
    // The method returns an enumerator, so the transpiler must target that enumerator's MoveNext,
    // while the postfix on the method itself sees the returned enumerator.
    MethodInfo send = sendMethod == null ? null : AccessTools.EnumeratorMoveNext(sendMethod);
    if (gatewayInstance == null || gatewaySocket == null ||
        gatewayConnected?.FieldType != typeof(bool) ||
        gatewayReconnect?.FieldType != typeof(bool) ||
        enqueue == null || ready == null || close == null || send == null ||
        botToken?.ReturnType != typeof(string))
      throw new InvalidOperationException("DiscordBot gateway API changed.");
    log = logger;
    harmony.Patch(ready, postfix: new HarmonyMethod(typeof(DiscordPlayerStatus),
      nameof(SessionStarted)));
    harmony.Patch(close, prefix: new HarmonyMethod(typeof(DiscordPlayerStatus),
      nameof(ConnectionClosed)));
    harmony.Patch(sendMethod, postfix: new HarmonyMethod(typeof(DiscordPlayerStatus),
      nameof(PrepareSend)));
    harmony.Patch(send, transpiler: new HarmonyMethod(typeof(DiscordPlayerStatus),
      nameof(ObserveSend)));

    harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.SendPlayerList)),
      postfix: new HarmonyMethod(typeof(DiscordPlayerStatus), nameof(SendStatus)));
    logger.LogInfo("DiscordBot's Discord status shows the online count and character names.");
  }

  /// <summary>
  /// Only READY or RESUMED on the current gateway instance is accepted. Clearing sentStatus forces
  /// the next roster out. failures and retryAt are kept, so any backoff still applies.
  /// </summary>
  private static void SessionStarted(object __instance, string __0, JObject __1)
  {
    if ((__0 != "READY" && __0 != "RESUMED") || __1 == null ||
        gatewayInstance.GetValue(null) != __instance) return;
    sessionSocket = (ClientWebSocket)gatewaySocket.GetValue(__instance);
    sentStatus = null;
    pending = null;
    if (failures > 0)
      log.LogInfo(
        "Discord player status is authenticated again; the current roster will refresh after its retry cooldown.");
  }

  /// <summary>
  /// Replaces the bot token with a marker, turns control characters into spaces so the log stays on
  /// one line, and keeps at most 200 characters. A null reason becomes a placeholder.
  /// </summary>
  private static string SafeReason(string reason)
  {
    string token = (string)botToken.Invoke(null, null), safe = reason ?? "no close reason supplied";
    if (!string.IsNullOrEmpty(token)) safe = safe.Replace(token, "[redacted]");
    return new string(safe.Select(character => char.IsControl(character) ? ' ' : character).Take(200).ToArray());
  }

  /// <summary>
  /// As a prefix this runs before the bot disconnects, so the socket and its close status can still
  /// be read.
  /// </summary>
  private static void ConnectionClosed(object __instance)
  {
    if (gatewayInstance.GetValue(null) != __instance) return;
    var socket = (ClientWebSocket)gatewaySocket.GetValue(__instance);
    if (socket == null) return;
    string close = "close code " + (socket.CloseStatus.HasValue
      ? ((int)socket.CloseStatus.Value).ToString() : "not supplied") + ": " +
      SafeReason(socket.CloseStatusDescription);
    bool expectReconnect = (bool)gatewayReconnect.GetValue(__instance);
    // Backoff applies only when reconnection is expected and the last send started on this same
    // socket at most 5 seconds earlier. For example, a send at 100.0 and a close at 104.2 count as
    // a failure, while other closes are only logged.
    if (expectReconnect && lastAttempt != null && ReferenceEquals(lastAttempt.Socket, socket) &&
        Time.realtimeSinceStartup - lastAttempt.StartedAt <= CloseAssociationWindow)
      Retry(lastAttempt, "connection interrupted near a status update; " + close);
    else
      log.LogInfo((expectReconnect
        ? "Discord player status awaits READY or RESUMED; "
        : "Discord player status is disconnected and DiscordBot has paused reconnection; ") + close + ".");
    // The session ends in every case. AuthenticatedSocket returns null until a new READY or
    // RESUMED sets the socket again.
    sessionSocket = null;
    sentStatus = null;
    pending = null;
  }

  private static void Retry(PresenceRequest request, string reason)
  {
    // A null request, which comes from a failure before any request existed, is always counted.
    if (request != null && request.FailureRecorded) return;
    if (request != null) request.FailureRecorded = true;
    failures = Math.Min(failures + 1, 5);
    // Example: a third failure gives min(300, 15 * 8) = 120 seconds.
    float delay = Mathf.Min(MaximumRetryDelay, MinimumInterval * (1 << failures));
    retryAt = Time.realtimeSinceStartup + delay;
    // Clearing sentStatus lets the next allowed send go out even if the text is unchanged.
    sentStatus = null;
    log.LogWarning($"Discord player status retry in {delay:0} seconds: {SafeReason(reason)}.");
  }

  /// <summary>
  /// Returns the socket only if the gateway is the current instance and reports connected, and its
  /// socket is the one adopted at READY or RESUMED and still open. Any mismatch gives null, and
  /// callers skip sending.
  /// </summary>
  private static ClientWebSocket AuthenticatedSocket(object gateway)
  {
    if (gateway == null || !ReferenceEquals(gatewayInstance.GetValue(null), gateway) ||
        !(bool)gatewayConnected.GetValue(gateway)) return null;
    var socket = (ClientWebSocket)gatewaySocket.GetValue(gateway);
    return socket == null || !ReferenceEquals(socket, sessionSocket) ||
      socket.State != WebSocketState.Open ? null : socket;
  }

  private static void PrepareSend(object __instance, object __0, ref IEnumerator __result)
  {
    if (__0 is PresenceRequest request)
      __result = SendPresence(__instance, request, __result);
  }

  /// <summary>
  /// Replaces the one SendAsync instance call with a static call whose first parameter is the
  /// socket, so the values on the stack still match. No match or several matches throw, and the
  /// patch fails.
  /// </summary>
  private static IEnumerable<CodeInstruction> ObserveSend(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var sends = code.Where(instruction =>
    {
      var method = instruction.operand as MethodInfo;
      return method != null && method.Name == nameof(WebSocket.SendAsync) &&
        typeof(WebSocket).IsAssignableFrom(method.DeclaringType) &&
        method.ReturnType == typeof(Task) && method.GetParameters().Select(parameter =>
          parameter.ParameterType).SequenceEqual(new[] { typeof(ArraySegment<byte>),
            typeof(WebSocketMessageType), typeof(bool), typeof(CancellationToken) });
    }).ToArray();
    if (sends.Length != 1)
      throw new InvalidOperationException("DiscordBot's gateway send operation changed.");
    sends[0].opcode = OpCodes.Call;
    sends[0].operand = AccessTools.Method(typeof(DiscordPlayerStatus), nameof(SendObserved));
    return code;
  }

  private static Task SendObserved(WebSocket socket, ArraySegment<byte> buffer,
    WebSocketMessageType kind, bool final, CancellationToken cancellation)
  {
    PresenceRequest request = activeSend;
    if (request != null)
    {
      // Timing starts only when the actual gateway send starts, so queue
      // waiting cannot count against the close-association window.
      lastAttempt = request;
      request.StartedAt = sentAt = Time.realtimeSinceStartup;
    }
    Task send = socket.SendAsync(buffer, kind, final, cancellation);
    // The stored task lets SendPresence judge success after the coroutine ends.
    if (request != null) request.SendTask = send;
    return send;
  }

  private static string StatusText(List<ZNet.PlayerInfo> players)
  {
    // Names are cleaned and sorted case-insensitively with an ordinal tiebreak, so the same roster
    // always gives the same text and an unchanged roster is not resent.
    if (players.Count == 0) return "Nobody online";

    string[] names = players.Select(player =>
        new string(((player.m_name ?? "").Select(character =>
          char.IsControl(character) || char.IsWhiteSpace(character) ? ' ' : character)).ToArray()).Trim())
      .Select(name => name.Length == 0 ? "Unnamed" : name)
      .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
      .ThenBy(name => name, StringComparer.Ordinal).ToArray();
    string prefix = players.Count + " online: ";
    // Drops names from the end until the text fits in 128 characters. For 3 long names it tries
    // all 3, then 2 with " +1 more", then 1 with " +2 more", and finally "3 online: +3 more".
    for (int names_to_print = names.Length; names_to_print > 0; --names_to_print)
    {
      int omitted = names.Length - names_to_print;
      string text = prefix + string.Join(", ", names.Take(names_to_print)) +
        (omitted == 0 ? "" : " +" + omitted + " more");
      if (text.Length <= 128) return text;
    }
    return prefix + "+" + names.Length + " more";
  }

  private static void SendStatus(ZNet __instance)
  {
    PresenceRequest request = null;
    try
    {
      object gateway = gatewayInstance.GetValue(null);
      ClientWebSocket socket = AuthenticatedSocket(gateway);
      if (socket == null) return;
      float now = Time.realtimeSinceStartup;
      // A status still recorded as sent after the association window means no close was tied to
      // that send, so the backoff count resets.
      if (sentStatus != null && now - sentAt > CloseAssociationWindow) failures = 0;
      // At most one request in flight, none before retryAt, and at least 15 seconds between sends.
      if (pending != null || now < retryAt || now - sentAt < MinimumInterval) return;
      string text = StatusText(__instance.GetPlayerList());
      // This check avoids queueing when nothing changed. SendPresence computes the text again
      // because the roster can change while the request waits.
      if (text == sentStatus) return;
      request = pending = new PresenceRequest(socket);
      enqueue.Invoke(gatewayQueue.GetValue(gateway), new object[] { request, false });
    }
    catch (Exception exception)
    {
      // A request that never reached the queue is unset, so later broadcasts are not blocked.
      if (ReferenceEquals(pending, request)) pending = null;
      Retry(request, exception.GetBaseException().Message);
    }
  }

  /// <summary>
  /// Wraps the bot's own send enumerator. It repeats SendStatus's gates at run time, builds the
  /// payload, and then steps the native enumerator itself with activeSend set for each MoveNext.
  /// </summary>
  private static IEnumerator SendPresence(object gateway, PresenceRequest request, IEnumerator native)
  {
    try
    {
      float now = Time.realtimeSinceStartup;
      // A request that was replaced, cleared by a session change, belongs to an old socket or
      // falls inside a cooldown ends without sending. The finally block still disposes the native
      // enumerator.
      if (!ReferenceEquals(pending, request) ||
          !ReferenceEquals(AuthenticatedSocket(gateway), request.Socket) ||
          now < retryAt || now - sentAt < MinimumInterval || !ZNet.instance) yield break;

      List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
      request.Text = StatusText(players);
      if (request.Text == sentStatus) yield break;
      // An activity of type 4 whose state holds the text makes up the custom status. This object
      // is serialized as the d field.
      request.Data = new
      {
        since = (long?)null,
        activities = new[] { new { name = "Custom Status", type = 4, state = request.Text } },
        status = "online",
        afk = false
      };

      while (true)
      {
        // Restoring the previous value in finally keeps activeSend correct for other enumerators
        // stepped on the same thread.
        PresenceRequest previous = activeSend;
        bool more;
        try
        {
          activeSend = request;
          more = native.MoveNext();
        }
        catch (Exception exception)
        {
          Retry(request, exception.GetBaseException().Message);
          yield break;
        }
        finally { activeSend = previous; }
        if (!more) break;
        yield return native.Current;
      }

      // If the session changed during the send, the close hook has already reset state and may
      // have scheduled a retry, so nothing is recorded here.
      if (!ReferenceEquals(AuthenticatedSocket(gateway), request.Socket)) yield break;
      // A completed SendAsync means the status has been transferred to this connection.
      if (request.SendTask?.Status == TaskStatus.RanToCompletion)
        sentStatus = request.Text;
      else
      {
        // Uses the task's own exception first, then cancellation. Otherwise the task is null or
        // not yet finished.
        string error = request.SendTask?.Exception?.GetBaseException().Message ??
          (request.SendTask?.IsCanceled == true
            ? "send cancelled" : "send did not complete");
        Retry(request, error);
      }
    }
    finally
    {
      (native as IDisposable)?.Dispose();
      // Clears pending only if it still holds this request, so a newer request is kept.
      if (ReferenceEquals(pending, request)) pending = null;
    }
  }
}
