/*
 * Starts the plug-in once for the whole test run and records everything it writes to the console,
 * then checks that start-up left it ready and logged no errors. Tests are run one at a time
 * because they swap shared game globals. Every test reads StartedPlugin.Plugin first, so the
 * static constructor runs before any test needs the plug-in.
 */
using System.IO;
using EpicLootProgressionFix.Start;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpicLootProgressionFix.Tests
{
    /// <summary>Starts the plug-in once, through the start program, as the host does.</summary>
    internal static class StartedPlugin
    {
        internal static readonly Plugin Plugin;
        internal static readonly string Log;

        /// <summary>
        /// Runs only once, on the first read of either field.
        /// </summary>
        static StartedPlugin()
        {
            StringWriter log = new StringWriter();
            TextWriter previous = System.Console.Out;
            // Console output goes to a synchronized writer, so writes from other threads can land
            // in the log too.
            System.Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                Plugin = Program.Start();
                // Three frames give the start-up stages time to finish before any test runs.
                for (int frame = 0; frame < 3; frame++)
                    Frames.Step();
            }
            finally
            {
                // The real console comes back even when start-up throws.
                System.Console.SetOut(previous);
            }
            Log = log.ToString();
        }
    }

    public class StartupTests
    {
        [Fact]
        public void PluginStartsWithEveryStageInPlace()
        {
            Assert.NotNull(StartedPlugin.Plugin);
            // The whole log is the failure message, so a failed start shows why.
            Assert.True(Plugin.Ready, StartedPlugin.Log);
            Assert.Contains("Progression fixes loaded for EpicLoot 0.15.6.", StartedPlugin.Log);
            Assert.DoesNotContain("[Error", StartedPlugin.Log);
        }
    }
}
