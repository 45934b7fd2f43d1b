/*
 * Makes the chat-bridge gateway listener see each text message whole. Its receive call is
 * redirected to Receive, which gathers every frame of a text message, checks size, UTF-8 and JSON,
 * stores the full string against the receive buffer and reports one final frame. Its decode call
 * is redirected to Text, which hands back that stored string once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace EpicLootProgressionFix;

internal static class DiscordGatewayMessages
{
    internal const int MaximumLength = 8 * 1024 * 1024;
    /// <summary>
    /// Weak keys tie each stored payload to the receive buffer array without keeping the array
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], string> Complete = new ConditionalWeakTable<byte[], string>();
    /// <summary>
    /// Throws on invalid bytes instead of substituting them, so malformed messages are caught
    /// below.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private static ManualLogSource logger;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        if (!DiscordBot.Installed) return;

        logger = log;
        MethodInfo loop = AccessTools.Method(DiscordBot.Gateway, "ListenForMessages",
            new[] { typeof(ClientWebSocket), typeof(CancellationToken) });
        MethodInfo move = loop == null ? null : AccessTools.EnumeratorMoveNext(loop);
        if (move == null) throw new InvalidOperationException("DiscordBot's gateway listener changed.");

        harmony.Patch(move, transpiler: new HarmonyMethod(typeof(DiscordGatewayMessages), nameof(WholeMessages)));
    }

    private static IEnumerable<CodeInstruction> WholeMessages(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        List<CodeInstruction> receives = code.Where(instruction => instruction.operand is MethodInfo method
            && method.Name == nameof(ClientWebSocket.ReceiveAsync) && typeof(WebSocket).IsAssignableFrom(method.DeclaringType)).ToList();
        List<CodeInstruction> texts = code.Where(instruction => instruction.operand is MethodInfo method
            && method.Name == nameof(Encoding.GetString) && typeof(Encoding).IsAssignableFrom(method.DeclaringType)
            && method.GetParameters().Length == 3).ToList();
        // Exactly one of each call is required; any other count means the listener does not have
        // the expected shape, and nothing is patched.
        if (receives.Count != 1 || texts.Count != 1) throw new InvalidOperationException("DiscordBot's gateway receive changed.");

        // The instance argument already on the stack becomes the static method's first parameter,
        // so only the call target changes.
        receives[0].opcode = OpCodes.Call;
        receives[0].operand = AccessTools.Method(typeof(DiscordGatewayMessages), nameof(Receive));
        texts[0].opcode = OpCodes.Call;
        texts[0].operand = AccessTools.Method(typeof(DiscordGatewayMessages), nameof(Text));
        return code;
    }

    internal static async Task<WebSocketReceiveResult> Receive(WebSocket socket, ArraySegment<byte> buffer, CancellationToken token)
    {
        while (true)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            if (result.MessageType != WebSocketMessageType.Text) return result;

            MemoryStream message = new MemoryStream();
            bool oversized = false;
            do
            {
                // Once the limit is passed, the rest of the message is still read but not stored,
                // so the next read starts on a message boundary.
                oversized |= message.Length + result.Count > MaximumLength;
                if (!oversized) message.Write(buffer.Array, buffer.Offset, result.Count);
                if (result.EndOfMessage) break;

                result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            }
            while (result.MessageType == WebSocketMessageType.Text);
            // A close or binary frame in the middle ends the text message; that frame is passed on
            // and the partial text is dropped.
            if (result.MessageType != WebSocketMessageType.Text) return result;

            if (oversized)
            {
                logger.LogError($"Skipped a Discord gateway message longer than {MaximumLength} bytes.");
                continue;
            }

            string payload;
            try
            {
                payload = Utf8.GetString(message.GetBuffer(), 0, (int)message.Length);
                JToken.Parse(payload);
            }
            catch (Exception exception) when (exception is DecoderFallbackException or Newtonsoft.Json.JsonException)
            {
                logger.LogError("Skipped a Discord gateway message that is not valid UTF-8 JSON: " + exception.Message);
                continue;
            }

            Complete.Remove(buffer.Array);
            Complete.Add(buffer.Array, payload);
            // Example: a 20,000-byte message read into a 4,096-byte buffer arrives as five frames;
            // the caller sees one final frame of 4,096 bytes, and Text returns all 20,000 decoded
            // bytes.
            return new WebSocketReceiveResult(Math.Min((int)message.Length, buffer.Count), WebSocketMessageType.Text, true);
        }
    }

    internal static string Text(Encoding encoding, byte[] buffer, int index, int count)
    {
        // Buffers without a stored payload decode normally; removing the entry makes each payload
        // usable only once.
        if (!Complete.TryGetValue(buffer, out string text)) return encoding.GetString(buffer, index, count);

        Complete.Remove(buffer);
        return text;
    }
}
