/*
 * Sets up a loopback WebSocket pair for tests. An HttpListener on a free port accepts the upgrade
 * and keeps the server end, while Client is the connected ClientWebSocket that is handed to the
 * code under test. Send and Receive work only on the server end and block with timeouts. Dispose
 * aborts both ends and closes the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>A Discord gateway on this machine: a web socket server that sends and reads text frames.</summary>
    internal sealed class DiscordGateway : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly WebSocket server;
        internal readonly ClientWebSocket Client = new();

        internal DiscordGateway()
        {
            // Binding port 0 lets the OS choose a free port. The probe is then stopped so the
            // HttpListener can take that port.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The accept is started before the connect, and neither is waited on until both have
            // begun, because each side's handshake needs the other.
            var accept = listener.GetContextAsync();
            var connect = Client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            server = accept.Result.AcceptWebSocketAsync(null).Result.WebSocket;
            connect.Wait();
        }

        // Sends one text message, split into frames of the given size.
        internal void Send(string text, int frame)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // For example, 10,000 bytes at 3,000 per frame go out as 3000, 3000, 3000 and 1000.
            // Only the last frame ends the message, because there offset plus frame reaches the
            // length.
            for (int offset = 0; offset < bytes.Length; offset += frame)
                server.SendAsync(new ArraySegment<byte>(bytes, offset, Math.Min(frame, bytes.Length - offset)), WebSocketMessageType.Text,
                    offset + frame >= bytes.Length, CancellationToken.None).Wait(5000);
        }

        internal string Receive()
        {
            byte[] buffer = new byte[65536];
            // A single ReceiveAsync reads one frame of at most 64 KiB and is cancelled after 5
            // seconds. It does not join fragments.
            WebSocketReceiveResult result = server.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(5000).Token).Result;
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        public void Dispose()
        {
            // Aborting rather than closing ends both sockets without a close handshake that could
            // block.
            Client.Abort();
            server.Abort();
            listener.Close();
        }
    }
}
