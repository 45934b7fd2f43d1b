/*
 * Checks that server status queries run only on the start menu. With a two-line servers file,
 * stepping frames with a FejdStartup present makes every listed server known. Once a Game exists,
 * further frames issue no queries and the known statuses are cleared. When the game is destroyed
 * and Game.instance is nulled, one more frame asks each server again, adding two queries.
 */
using System;
using System.IO;
using FastLink;
using FastLink.Net;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class ServerListQueriesTests
    {
        [Fact]
        public void ServersAreQueriedOnlyAtTheStartMenuAndAskedAgainAfterAGame()
        {
            _ = StartedPlugin.Plugin;
            (FejdStartup menu, Game game) = (FejdStartup.instance, Game.instance);
            GameObject screen = new GameObject("StartMenu"), world = new GameObject("QueryWorld");
            try
            {
                Game.instance = null;
                File.WriteAllText(FastLinkPlugin.ServersFile, "Meadows:meadows.example:2456:\nPlains:plains.example:2460:\n");
                screen.AddComponent<FejdStartup>();
                Frames.Step();
                // Records the query count after the first menu frame, so later checks measure only
                // new queries.
                int asked = ServerStatusService.Queries;
                Assert.All(FastLinkPlugin.Servers, server => Assert.True(ServerStatusService.Known(server)));
                Assert.Equal(2, FastLinkPlugin.Servers.Count);
                // In a game nothing is queried, and what was known is forgotten.
                world.AddComponent<Game>();
                Frames.Step();
                Frames.Step();
                Assert.Equal(asked, ServerStatusService.Queries);
                Assert.All(FastLinkPlugin.Servers, server => Assert.False(ServerStatusService.Known(server)));
                // Back at the menu, both servers are asked again.
                Object.Destroy(world);
                // Game.instance is cleared by hand, because Unity's Destroy takes effect only
                // later in the frame.
                Game.instance = null;
                Frames.Step();
                Assert.Equal(asked + 2, ServerStatusService.Queries);
            }
            finally
            {
                // The emptied list is read while the menu is still open.
                File.Delete(FastLinkPlugin.ServersFile);
                Game.instance = null;
                Frames.Step();
                Object.Destroy(screen);
                Object.Destroy(world);
                (FejdStartup.instance, Game.instance) = (menu, game);
            }
        }
    }
}
