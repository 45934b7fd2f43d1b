using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootServerItemsTests
    {
        // Starts the host as a separate process, with or without a graphics device, and returns its log.
        private static string Start(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "start.dll"));
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            using Process process = Process.Start(start);
            string log = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return log;
        }

        [Fact]
        public void HeadlessStartRegistersEpicLootsItemsAndStillLoads()
        {
            foreach (string log in new[] { Start("-nographics"), Start() })
            {
                Assert.Contains("Progression fixes loaded for EpicLoot 0.15.6.", log);
                Assert.DoesNotContain("[Error", log);
            }
        }
    }
}
