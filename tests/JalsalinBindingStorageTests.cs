/*
 * Checks that Home stores bound positions in jalsalin-state/homes.dat under the BepInEx root
 * rather than in a file in the config folder. It also checks that each position is read back by
 * its name, and that an unbound name yields false. The file's bytes are saved first and written
 * back afterwards, or the file is deleted if it did not exist, so earlier homes survive.
 */
using System.IO;
using BepInEx;
using Jalsalin;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class JalsalinBindingStorageTests
    {
        [Fact]
        public void HomesAreKeptOutsideTheConfigFolder()
        {
            _ = StartedPlugin.Plugin;
            string kept = Path.Combine(Paths.BepInExRootPath, "jalsalin-state", "homes.dat");
            byte[] before = File.Exists(kept) ? File.ReadAllBytes(kept) : null;
            try
            {
                Home.Bind("Midgard", new Vector3(10f, 32f, -5f));
                Home.Bind("Niflheim", new Vector3(-400f, 3f, 12.5f));
                Assert.Equal(kept, Home.HomePath);
                Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "jalsalin-home.txt")));
                Assert.True(Home.TryGetHome("Midgard", out Vector3 midgard));
                Assert.Equal(new Vector3(10f, 32f, -5f), midgard);
                Assert.True(Home.TryGetHome("Niflheim", out Vector3 niflheim));
                Assert.Equal(new Vector3(-400f, 3f, 12.5f), niflheim);
                Assert.False(Home.TryGetHome("Alfheim", out _));
            }
            finally
            {
                if (before == null) File.Delete(kept);
                else File.WriteAllBytes(kept, before);
            }
        }
    }
}
