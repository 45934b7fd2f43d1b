/*
 * Checks that log lines written through the DiscordConnector logger after Program.Preload reach
 * the file in each caller's order, and that a failed write is reported on the console without
 * stopping later writes. Console output goes to a synchronized buffer. The logger's static file
 * path and log source are pointed at a temporary file by reflection. Four parallel workers then
 * write 200 lines, which are parsed back per worker. WaitForLines polls the file rather than
 * reading it once, so it also waits for lines not yet written when the calls return.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using EpicLootProgressionFix.Start;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PreloaderTests
    {
        [Fact]
        public async Task DiscordConnectorFileWritesAreQueuedInOrderAndFailuresReported()
        {
            StringWriter console = new StringWriter();
            TextWriter previous = System.Console.Out;
            // The writer is synchronized because the logger may reach the console from several
            // threads at once. The final assertion searches this buffer for the error report.
            System.Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                Program.Preload();
                // Loaded only after Initialize, as the chainloader loads the plug-in after the
                // preloader.
                Type logger = Assembly.Load("DiscordConnector").GetType("DiscordConnector.Common.VdcLogger", true);
                MethodInfo log = logger.GetMethod("LogToFileAsync");
                string directory = Directory.CreateTempSubdirectory().FullName;
                string path = Path.Combine(directory, "discord.log");
                // The static fields are set by reflection so the writes go to a fresh temporary
                // file that only this test reads.
                logger.GetField("s_logFilePath").SetValue(null, path);
                logger.GetField("s_logger").SetValue(null, new ManualLogSource("DiscordConnector"));

                // Four workers each write 50 numbered lines and wait on every call. Order is
                // therefore fixed within one worker, while the workers interleave freely, giving 4
                // × 50 = 200 lines.
                Parallel.For(0, 4, thread =>
                {
                    for (int i = 0; i < 50; i++)
                        ((Task)log.Invoke(null, new object[] { "INFO", $"t{thread}-{i}" })).Wait();
                });
                string[] lines = WaitForLines(path, 200);
                for (int thread = 0; thread < 4; thread++)
                {
                    // For each line, takes the text after the first "]: ", keeps only this
                    // worker's tag, and parses the number after the dash. For example, "t2-17"
                    // gives 17.
                    int[] order = lines.Select(line => line.Substring(line.IndexOf("]: ", StringComparison.Ordinal) + 3))
                        .Where(text => text.StartsWith($"t{thread}-"))
                        .Select(text => int.Parse(text.Substring(text.IndexOf('-') + 1))).ToArray();
                    // Every worker's numbers 0 to 49 must appear in order, with none lost or
                    // duplicated.
                    Assert.Equal(Enumerable.Range(0, 50), order);
                }

                // A path inside a directory that doesn't exist makes the next write fail.
                logger.GetField("s_logFilePath").SetValue(null, Path.Combine(directory, "missing", "discord.log"));
                await (Task)log.Invoke(null, new object[] { "ERROR", "lost" });
                // The real path is restored and written again, so the file must reach 201 lines
                // ending with "after". This shows the earlier failure didn't block the writes that
                // follow it.
                logger.GetField("s_logFilePath").SetValue(null, path);
                await (Task)log.Invoke(null, new object[] { "INFO", "after" });
                Assert.EndsWith("[INFO]: after", WaitForLines(path, 201).Last());
                Assert.Contains("Error writing to log file", console.ToString());
            }
            finally
            {
                System.Console.SetOut(previous);
            }
        }

        /// <summary>
        /// Polls up to 500 times at 10 ms intervals, about five seconds, for at least count lines.
        /// After that it returns whatever the file holds so the caller's assertion shows the
        /// shortfall. If the file was never created, File.ReadAllLines throws.
        /// </summary>
        private static string[] WaitForLines(string path, int count)
        {
            for (int tries = 0; tries < 500; tries++)
            {
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length >= count)
                        return lines;
                }
                Thread.Sleep(10);
            }
            return File.ReadAllLines(path);
        }
    }
}
