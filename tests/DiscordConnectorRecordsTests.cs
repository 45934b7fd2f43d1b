/*
 * Runs the same log read-back checks against the DiskService type found in the connector plugin's
 * own assembly. The service is created by reflection and driven through dynamic. An empty log read
 * creates no file, buffered records read back in order, and a data-file read leaves the last
 * buffered record off the disk. The temporary directory is removed afterwards.
 */
using System;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordConnectorRecordsTests
    {
        // The records engine of the DiscordConnector build that registers as nwesterhausen.DiscordConnector.
        [Fact]
        public void TheConnectorsLogReadsBackWhatItBufferedAndNoMore()
        {
            _ = StartedPlugin.Plugin;
            // The type is looked up by name in the plugin's assembly, so the test exercises that
            // assembly's copy and not the one the tests compile against.
            Type disk = Chainloader.PluginInfos["nwesterhausen.DiscordConnector"].Instance.GetType().Assembly.GetType("LiteDB.Engine.DiskService");
            string directory = Directory.CreateTempSubdirectory().FullName, log = Path.Combine(directory, "deaths-log.db");
            // dynamic binds each call at run time, which lets the test call methods on a type it
            // has no compile-time reference to.
            dynamic service = Activator.CreateInstance(disk, Path.Combine(directory, "deaths.db"));
            try
            {
                Assert.Empty(service.ReadFull(LiteDB.Engine.FileOrigin.Log));
                Assert.False(File.Exists(log));
                service.WriteLog(Encoding.UTF8.GetBytes("Ann;"));
                service.WriteLog(Encoding.UTF8.GetBytes("Bob;"));
                Assert.Equal("Ann;Bob;", Encoding.UTF8.GetString(service.ReadFull(LiteDB.Engine.FileOrigin.Log)));
                service.WriteLog(Encoding.UTF8.GetBytes("Cid;"));
                service.ReadFull(LiteDB.Engine.FileOrigin.Data);
                // The file holds 8 bytes, the first two records, so the third record is still
                // buffered after the data read.
                Assert.Equal("Ann;Bob;".Length, new FileInfo(log).Length);
            }
            finally
            {
                service.Dispose();
                Directory.Delete(directory, true);
            }
        }
    }
}
