using System.Collections.Generic;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>One end of a connection whose packages reach the other end, where its rpc reads them.</summary>
    internal sealed class WireLine : ISocket
    {
        private readonly string host;
        private readonly Queue<byte[]> arrived = new();
        private WireLine other;
        internal bool Open = true;

        private WireLine(string host) => this.host = host;

        /// <summary>The client's end (named after the server) and the server's end (named after the client).</summary>
        internal static (WireLine Client, WireLine Server) Pair(string clientHost)
        {
            WireLine client = new WireLine("server"), server = new WireLine(clientHost);
            (client.other, server.other) = (server, client);
            return (client, server);
        }

        public bool IsConnected() => Open;
        public void Flush() { }
        public string GetHostName() => host;
        public int GetSendQueueSize() => 0;

        public bool Send(ZPackage pkg)
        {
            if (Open) other.arrived.Enqueue(pkg.GetArray());
            return true;
        }

        public ZPackage Recv() => arrived.Count > 0 ? new ZPackage(arrived.Dequeue()) : null;
    }
}
