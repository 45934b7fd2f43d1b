/*
 * Drives the periodic character checkpoint and the shutdown wait on a dedicated server whose one
 * process also plays the connected client. With the interval at one minute, there is no saved
 * player data after one second of frames and there is some after 61. A shutdown keeps the peer
 * until the client's profile save has been stored. m_isServer is flipped around calls so the same
 * ZNet acts as the client where needed.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A dedicated server with one connected client; one process plays both ends of the connection,
    // so the server's and the client's handlers register on one rpc.
    public class CharacterCheckpointsTests
    {
        [Fact]
        public void TheServerAsksForSavesOnItsIntervalAndWaitsForThemBeforeShuttingDown()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, Game, Player) previous = (ZNet.instance, Game.instance, Player.m_localPlayer);
            // The config entry is global, so its value is put back in finally.
            int minutes = Plugin.CharacterCheckpointMinutes.Value;
            GameObject world = new GameObject("CheckpointWorld"), body = new GameObject("CheckpointPlayer");
            // A fresh random account name keeps the saved file apart from earlier runs. The part
            // after the six-character Steam_ prefix names the file read below.
            string account = "Steam_" + System.Guid.NewGuid().ToString("N");
            try
            {
                ZNet net = world.AddComponent<ZNet>();
                net.m_isDedicated = true;
                Game game = world.AddComponent<Game>();
                game.m_playerProfile = new PlayerProfile("keeper");
                game.m_playerProfile.m_playerName = "Keeper";
                Player.m_localPlayer = body.AddComponent<Player>();
                Player.m_localPlayer.m_inventory = new Inventory("Inventory", null, 8, 4);
                ZNetPeer client = new ZNetPeer(new ZSteamSocket(account), true) { m_uid = 7, m_playerName = "keeper" };
                // Connecting the same peer once as server and once with m_isServer false registers
                // both sides' handlers on its rpc.
                net.OnNewConnection(client);
                net.m_isServer = false;
                net.OnNewConnection(client);
                net.m_isServer = true;

                // Every interval the server asks each connected client to save its character.
                Plugin.CharacterCheckpointMinutes.Value = 1;
                Frames.Step(1f);
                Assert.Null(game.m_playerProfile.m_playerData);
                // 61 seconds of frames pass the one-minute interval, so the client has now saved
                // its character.
                Frames.Step(61f);
                Assert.NotNull(game.m_playerProfile.m_playerData);

                // The first shutdown waits for the client's save; once ServerCharacters stored it, the server shuts down.
                Player.m_localPlayer.m_customData["checkpoint"] = "before shutdown";
                // The shutdown is held back while the client's save is still outstanding.
                net.Shutdown();
                Frames.Step(1f);
                Assert.Contains(client, net.GetPeers());
                net.m_isServer = false;
                // Saving as the client sends the profile with the checkpoint value. Once it is
                // stored, the pending shutdown can finish on the next frame.
                game.SavePlayerProfile(false);
                net.m_isServer = true;
                Frames.Step(1f);
                Assert.DoesNotContain(client, net.GetPeers());
                // The stored character sits under ServerCharacters in the config folder, named by
                // the account without its prefix followed by _keeper.fch.
                string saved = Path.Combine(Paths.ConfigPath, "ServerCharacters", account.Substring(6) + "_keeper.fch");
                Assert.Equal("before shutdown", EnchantmentMigration.SavedCharacterValue(CharacterCheckpoints.ReadSavedCharacter(client), "checkpoint"));
                // The file is removed so later runs start without it.
                File.Delete(saved);
            }
            finally
            {
                Plugin.CharacterCheckpointMinutes.Value = minutes;
                (ZNet.instance, Game.instance, Player.m_localPlayer) = previous;
                Object.Destroy(world);
                Object.Destroy(body);
            }
        }
    }
}
