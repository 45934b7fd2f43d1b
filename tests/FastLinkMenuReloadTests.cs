/*
 * Checks that FastLink rereads its servers file only while a FejdStartup start menu instance
 * exists. Each write moves the file's timestamp ten seconds forward and steps one frame. The
 * finally block deletes the file and steps a frame with a menu present so the emptied list is
 * read, then restores the real menu instance.
 */
using System;
using System.IO;
using FastLink;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class FastLinkMenuReloadTests
    {
        [Fact]
        public void TheServerListIsReadAgainOnlyWhileTheStartMenuIsOpen()
        {
            _ = StartedPlugin.Plugin;
            FejdStartup menu = FejdStartup.instance;
            GameObject screen = null;
            DateTime written = DateTime.UtcNow;
            void Write(string line)
            {
                File.WriteAllText(FastLinkPlugin.ServersFile, line + "\n");
                // Pushing the write time 10 s further each time gives every change a newer
                // timestamp, however quickly the writes follow each other.
                File.SetLastWriteTimeUtc(FastLinkPlugin.ServersFile, written = written.AddSeconds(10));
                Frames.Step();
            }
            try
            {
                // With no FejdStartup instance, the reloader treats the player as in a game.
                FejdStartup.instance = null;
                // In a game, a change of the file is left unread.
                Write("Meadows:meadows.example:2456:");
                Assert.Null(ServerList.Find("Meadows"));
                // At the start menu, the next change is read.
                screen = new GameObject("StartMenu");
                screen.AddComponent<FejdStartup>();
                Write("Swamp:swamp.example:2458:");
                Assert.Equal("swamp.example", ServerList.Find("Swamp").Address);
            }
            finally
            {
                // The emptied list is read while the menu is still open.
                File.Delete(FastLinkPlugin.ServersFile);
                // If the try failed before the menu was made, one is created here so the cleanup
                // frame still reads the deleted file.
                if (!screen) screen = new GameObject("StartMenu", typeof(FejdStartup));
                Frames.Step();
                Object.Destroy(screen);
                FejdStartup.instance = menu;
            }
        }
    }
}
