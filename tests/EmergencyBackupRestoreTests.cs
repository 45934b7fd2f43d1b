/*
 * Checks that ServerCharacters accepts an emergency backup only when it is signed with the key of
 * the connection that ended last, and accepts it only once. One local helper connects a peer under
 * a fresh account. Another sends either a plain profile or a signed backup through the compressed
 * send. A third reads the player ID back from the account's save. The finally block restores ZNet
 * and the saved connection key, and deletes the save.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using ServerCharacters;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A server whose characters ServerCharacters keeps; one process plays both ends of each connection.
    public class EmergencyBackupRestoreTests
    {
        [Fact]
        public void ABackupSignedInTheConnectionThatEndedLastIsRestoredOnce()
        {
            _ = StartedPlugin.Plugin;
            ZNet previous = ZNet.instance;
            GameObject world = new GameObject("BackupWorld");
            // A new GUID as the account makes the save name unique to this run.
            string account = Guid.NewGuid().ToString("N");
            string save = Path.Combine(Paths.ConfigPath, "ServerCharacters", account + "_viking.fch");
            // connectionKey is static and is read again after each connection below, so its
            // earlier value is kept for the finally block.
            long kept = ClientSide.connectionKey;
            try
            {
                ZNet net = world.AddComponent<ZNet>();
                ZNetPeer Connect()
                {
                    ZNetPeer peer = new ZNetPeer(new ZSteamSocket("Steam_" + account), true) { m_uid = 7, m_playerName = "viking" };
                    // Flipping m_isServer between the two calls registers the peer once as the
                    // client end and once as the server end, leaving the ZNet a server.
                    net.m_isServer = false;
                    net.OnNewConnection(peer);
                    net.m_isServer = true;
                    net.OnNewConnection(peer);
                    return peer;
                }
                void Send(ZNetPeer peer, string message, long id, long key)
                {
                    byte[] profile = Shared.SavePlayerProfileToBytes(new PlayerProfile("viking") { m_playerName = "Viking", m_playerID = id });
                    ZPackage signature = new ZPackage();
                    // The signature package is two empty byte arrays followed by the key; only the
                    // key carries a value here.
                    signature.Write(new byte[0]);
                    signature.Write(new byte[0]);
                    signature.Write(key);
                    ZPackage signed = new ZPackage();
                    signed.Write(profile);
                    signed.Write(signature.GetArray());
                    // Messages ending in Signature send the profile and signature packed together.
                    // The send is an iterator, so the empty loop drains it to make it run.
                    foreach (bool _ in Shared.sendCompressedDataToPeer(peer, message, message.EndsWith("Signature") ? signed.GetArray() : profile)) { }
                }
                long Saved()
                {
                    PlayerProfile read = new PlayerProfile();
                    Shared.LoadPlayerProfileFromBytes(read, File.ReadAllBytes(save));
                    return read.GetPlayerID();
                }
                // A session saves the character, then its game crashes after a backup signed with its key.
                ZNetPeer first = Connect();
                // The first connection's key is read now, before a second connection replaces it.
                long crashed = ClientSide.connectionKey;
                Send(first, "ServerCharacters PlayerProfile", 1, 0);
                net.Disconnect(first);
                // On the next connection, that backup replaces the older save; a second copy of it is refused.
                ZNetPeer second = Connect();
                // Backup ID 2, signed with the ended connection's key, replaces the regular save
                // of ID 1.
                Send(second, "ServerCharacters PlayerSignature", 2, crashed);
                Assert.Equal(2, Saved());
                // A later regular save with ID 3 is kept.
                Send(second, "ServerCharacters PlayerProfile", 3, 0);
                // Resending the same signed backup with ID 4 is refused, so the save still holds
                // ID 3.
                Send(second, "ServerCharacters PlayerSignature", 4, crashed);
                Assert.Equal(3, Saved());
            }
            finally
            {
                ZNet.instance = previous;
                ClientSide.connectionKey = kept;
                Object.Destroy(world);
                if (File.Exists(save)) File.Delete(save);
            }
        }
    }
}
