namespace EpicLootProgressionFix.Tests
{
    /// <summary>A connection that stays open and sends at once, to the named host.</summary>
    internal sealed class OpenLine : ISocket
    {
        private readonly string host;

        internal OpenLine(string host) => this.host = host;

        public bool IsConnected() => true;
        public void Flush() { }
        public string GetHostName() => host;
        public int GetSendQueueSize() => 0;
    }
}
