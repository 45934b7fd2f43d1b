/*
 * Exercises LiteDB's DiskService on a temporary database. Reading the log before any write returns
 * nothing and creates no file. Each WriteLog is seen by a following ReadFull of the log. Reading
 * the data file does not push a pending log record to disk. The directory is deleted with its
 * contents once the service is disposed.
 */
using System.IO;
using System.Text;
using LiteDB.Engine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordConnectorCheckpointTests
    {
        [Fact]
        public void ReadingTheLogBackSeesEveryBufferedRecord()
        {
            _ = StartedPlugin.Plugin;
            string directory = Directory.CreateTempSubdirectory().FullName;
            string data = Path.Combine(directory, "records.db"), log = Path.Combine(directory, "records-log.db");
            DiskService disk = new DiskService(data);
            try
            {
                // A log never written is not created by reading it.
                Assert.Empty(disk.ReadFull(FileOrigin.Log));
                Assert.False(File.Exists(log));
                disk.WriteLog(Encoding.UTF8.GetBytes("death:Ragnar;"));
                Assert.Equal("death:Ragnar;", Encoding.UTF8.GetString(disk.ReadFull(FileOrigin.Log)));
                disk.WriteLog(Encoding.UTF8.GetBytes("death:Astrid;"));
                Assert.Equal("death:Ragnar;death:Astrid;", Encoding.UTF8.GetString(disk.ReadFull(FileOrigin.Log)));
                // Reading the data file leaves the log's buffer alone.
                disk.WriteLog(Encoding.UTF8.GetBytes("death:Bjorn;"));
                disk.ReadFull(FileOrigin.Data);
                // The log is opened with ReadWrite sharing because the service still holds it
                // open. Its length equals the first two records only, so the third is still held
                // in memory.
                using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    Assert.Equal("death:Ragnar;death:Astrid;".Length, stream.Length);
            }
            finally
            {
                // Disposing first releases the service's files, so the directory delete can remove
                // them.
                disk.Dispose();
                Directory.Delete(directory, true);
            }
        }
    }
}
