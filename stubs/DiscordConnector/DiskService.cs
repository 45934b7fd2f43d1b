// Stand-in for the DiscordConnector plug-in: its bundled LiteDB engine's disk service, which appends
// pages to the log file through a buffered writer and reads a whole file back (FileOrigin is the
// engine's own, forwarded with its other public types).
using System;
using System.IO;

namespace LiteDB.Engine
{
    public class DiskService : IDisposable
    {
        private readonly string _dataFile;
        private readonly string _logFile;
        private readonly Lazy<Stream> _writer;

        public DiskService(string dataFile)
        {
            _dataFile = dataFile;
            _logFile = Path.ChangeExtension(dataFile, null) + "-log" + Path.GetExtension(dataFile);
            _writer = new Lazy<Stream>(() => new BufferedStream(new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), 8192));
        }

        // Appends to the log; the bytes stay in the writer's buffer until it fills or is flushed.
        public void WriteLog(byte[] page)
        {
            lock (_writer.Value) _writer.Value.Write(page, 0, page.Length);
        }

        // The whole file of that origin as it is on disk.
        public byte[] ReadFull(FileOrigin origin)
        {
            string path = origin == FileOrigin.Log ? _logFile : _dataFile;
            if (!File.Exists(path)) return Array.Empty<byte>();
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        public void Dispose()
        {
            if (_writer.IsValueCreated) _writer.Value.Dispose();
        }
    }
}
