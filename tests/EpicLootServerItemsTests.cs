using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootServerItemsTests
    {
        // Starts the host as a separate process, with or without a graphics device, and returns its log; the
        // runtime's startup hook below then loads a world there once the host's frames are done.
        private static string Start(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "start.dll"));
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(EpicLootServerItemsTests).Assembly.Location;
            using Process process = Process.Start(start);
            string log = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return log;
        }

        [Fact]
        public void HeadlessStartRegistersEpicLootsItemsAndStillLoads()
        {
            foreach ((string log, bool registered) in new[] { (Start("-nographics"), true), (Start(), false) })
            {
                Assert.Contains("Progression fixes loaded for EpicLoot 0.15.6.", log);
                Assert.Contains("World item database holds Andvaranaut: " + registered, log);
                Assert.DoesNotContain("[Error", log);
            }
        }
    }
}

// Run by the runtime in the started host before its Main: when the host ends, a world's item database, with the
// game's Wishbone, wakes there.
internal static class StartupHook
{
    public static void Initialize() => AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
    {
        GameObject world = new GameObject("World"), wishbone = new GameObject("Wishbone");
        world.SetActive(false);
        ObjectDB items = world.AddComponent<ObjectDB>();
        wishbone.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_wishbone";
        items.m_items.Add(wishbone);
        world.SetActive(true);
        System.Console.WriteLine("World item database holds Andvaranaut: " + (items.GetItemPrefab("Andvaranaut") != null));
    };
}
