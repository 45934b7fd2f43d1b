// Stand-in for the ServerCharacters plug-in: the plug-in, whose Awake installs its connection patch;
// the account id and save folder (Utils); the compressed sender, receiver and profile reader
// (Shared); and the client's flags (ClientSide).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace ServerCharacters
{
    [BepInPlugin("org.bepinex.plugins.servercharacters", "Server Characters", "1.4.17")]
    public class ServerCharactersPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            new Harmony("org.bepinex.plugins.servercharacters").PatchAll(typeof(ServerCharactersPlugin).Assembly);
        }
    }

    public static class Utils
    {
        // Character saves live in their own folder beside the settings.
        public static string CharacterSavePath => Path.Combine(Paths.ConfigPath, "ServerCharacters");

        // The account id is the host name without its platform prefix ("Steam_123" gives "123").
        public static string GetPlayerID(string hostName)
        {
            int split = hostName.IndexOf('_');
            return split < 0 ? hostName : hostName.Substring(split + 1);
        }
    }

    public static class ClientSide
    {
        // True on a client whose character the server keeps.
        public static bool serverCharacter;
        // True while the client takes its first character from the server's template.
        public static bool acquireCharacterFromTemplate;
        // The key of this connection, that the client's emergency backups are signed with.
        public static long connectionKey;

        // A client's connection to its server: from then on the server keeps its character.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        public static class PatchClientConnection
        {
            public static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer() || !peer.m_server) return;
                serverCharacter = true;
                peer.m_rpc.Register<long>("ServerCharacters ConnectionKey", (_, key) => connectionKey = key);
            }
        }

        // Each save of the character is sent to the server that keeps it.
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        public static class PatchPlayerProfileSave
        {
            public static void Postfix(PlayerProfile __instance)
            {
                ZNetPeer server = ZNet.instance && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer() : null;
                if (!serverCharacter || server == null || !server.m_socket.IsConnected()) return;
                foreach (bool _ in Shared.sendCompressedDataToPeer(server, "ServerCharacters PlayerProfile", Shared.SavePlayerProfileToBytes(__instance))) { }
            }
        }
    }

    public static class Shared
    {
        private const int Fragment = 250000;
        public static long packageCounter;
        private static readonly Dictionary<long, byte[][]> Received = new();

        // Deflates the data and sends it in numbered fragments that share one id.
        public static IEnumerable<bool> sendCompressedDataToPeer(ZNetPeer peer, string eventname, byte[] packageArray)
        {
            MemoryStream compressed = new();
            using (DeflateStream output = new(compressed, CompressionLevel.Optimal))
                output.Write(packageArray, 0, packageArray.Length);
            byte[] bytes = compressed.ToArray();
            int count = 1 + (bytes.Length - 1) / Fragment;
            long identifier = ++packageCounter;
            for (int index = 0; index < count; index++)
            {
                ZPackage fragment = new();
                fragment.Write(identifier);
                fragment.Write(index);
                fragment.Write(count);
                fragment.Write(bytes.Skip(Fragment * index).Take(Fragment).ToArray());
                peer.m_rpc.Invoke(eventname, fragment);
                yield return true;
            }
        }

        // Collects the fragments of one id and hands the inflated data on once all have arrived.
        public static Action<ZRpc, ZPackage> receiveCompressedFromPeer(Action<ZRpc, byte[]> onReceived)
        {
            return (rpc, package) =>
            {
                long identifier = package.ReadLong();
                int index = package.ReadInt();
                int count = package.ReadInt();
                if (!Received.TryGetValue(identifier, out byte[][] parts)) Received[identifier] = parts = new byte[count][];
                parts[index] = package.ReadByteArray();
                if (parts.Any(part => part == null)) return;
                Received.Remove(identifier);
                MemoryStream output = new();
                using (DeflateStream input = new(new MemoryStream(parts.SelectMany(part => part).ToArray()), CompressionMode.Decompress))
                    input.CopyTo(output);
                onReceived(rpc, output.ToArray());
            };
        }

        // Reads a profile's data (name, player id, played worlds, player data, statistics), alone or as a save
        // file holds it (length, data, hash length, hash); false when it is unreadable.
        public static bool LoadPlayerProfileFromBytes(PlayerProfile profile, byte[] data)
        {
            try
            {
                int length = data.Length >= 8 ? BitConverter.ToInt32(data, 0) : -1;
                if (length >= 0 && length <= data.Length - 8 && 8 + length + BitConverter.ToInt32(data, 4 + length) == data.Length)
                    data = data.Skip(4).Take(length).ToArray();
                ZPackage package = new(data);
                profile.m_playerName = package.ReadString();
                profile.m_playerID = package.ReadLong();
                int worlds = package.ReadInt();
                for (int index = 0; index < worlds; index++) profile.m_worldData[package.ReadLong()] = new PlayerProfile.WorldPlayerData();
                profile.m_playerData = package.ReadByteArray();
                int stats = package.ReadInt();
                for (int index = 0; index < stats; index++) profile.m_playerStats[0][(PlayerStatType)package.ReadInt()] = package.ReadSingle();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The profile's data as LoadPlayerProfileFromBytes reads it.
        public static byte[] SavePlayerProfileToBytes(PlayerProfile profile)
        {
            ZPackage package = new();
            package.Write(profile.GetName());
            package.Write(profile.GetPlayerID());
            package.Write(profile.m_worldData.Count);
            foreach (long world in profile.m_worldData.Keys) package.Write(world);
            package.Write(profile.m_playerData ?? Array.Empty<byte>());
            package.Write(profile.m_playerStats[0].m_stats.Count);
            foreach (KeyValuePair<PlayerStatType, float> stat in profile.m_playerStats[0].m_stats)
            {
                package.Write((int)stat.Key);
                package.Write(stat.Value);
            }
            return package.GetArray();
        }

        // Names the server refuses for a character.
        public static bool CharacterNameIsForbidden(string name) => string.IsNullOrWhiteSpace(name);
    }

    public static class ServerSide
    {
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        public static class PatchZNetOnNewConnection
        {
            // On the server: sends the peer its saved character (an empty one on its first join) once the
            // peer is ready, and takes its saves, signed backups and inventories.
            public static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer()) return;
                peer.m_rpc.Invoke("ServerCharacters ConnectionKey", deriveKey(DateTime.UtcNow.Ticks));
                string account = Utils.GetPlayerID(peer.m_socket.GetHostName());
                string save = Directory.Exists(Utils.CharacterSavePath) ? Directory.EnumerateFiles(Utils.CharacterSavePath, account + "_*.fch").FirstOrDefault() : null;
                byte[] profile = save == null ? Array.Empty<byte>() : ReadSave(save);
                __instance.StartCoroutine(SendProfile(__instance, peer, profile));
                // From then on the client's saves, signed backups and inventories are taken.
                peer.m_rpc.Register<ZPackage>("ServerCharacters PlayerProfile", Shared.receiveCompressedFromPeer(onReceivedProfile));
                peer.m_rpc.Register<ZPackage>("ServerCharacters PlayerSignature", Shared.receiveCompressedFromPeer(onReceivedSignature));
                peer.m_rpc.Register<ZPackage>("ServerCharacters PlayerInventory", Shared.receiveCompressedFromPeer(onReceivedInventory));
            }

            // Once the peer has sent its info, sends its character, waiting a frame whenever the sender asks to.
            private static IEnumerator SendProfile(ZNet network, ZNetPeer peer, byte[] profile)
            {
                while (!peer.IsReady())
                {
                    if (!network || !network.GetPeers().Contains(peer)) yield break;
                    yield return null;
                }
                foreach (bool sent in Shared.sendCompressedDataToPeer(peer, "ServerCharacters PlayerProfile", profile))
                    if (!sent) yield return null;
            }

            // The connection key that the client's emergency backups are signed with.
            public static long deriveKey(long time) => time;

            // Restores a signed emergency backup when the kept save was written before it.
            public static void onReceivedSignature(ZRpc peerRpc, byte[] signedProfile)
            {
                ZPackage signed = new(signedProfile);
                byte[] profile = signed.ReadByteArray();
                ZPackage signature = new(signed.ReadByteArray());
                signature.ReadByteArray();
                signature.ReadByteArray();
                long key = signature.ReadLong();
                PlayerProfile read = new(null, FileHelpers.FileSource.Legacy);
                if (!Shared.LoadPlayerProfileFromBytes(read, profile)) return;
                string path = SavePath(peerRpc, read.GetName());
                if (File.Exists(path) && new FileInfo(path).LastWriteTime.ToUniversalTime().Ticks > key) return;
                WriteSave(path, profile);
            }

            // Keeps the character the client saved.
            public static void onReceivedProfile(ZRpc peerRpc, byte[] profileData)
            {
                PlayerProfile read = new(null, FileHelpers.FileSource.Legacy);
                if (profileData.Length == 0 || !Shared.LoadPlayerProfileFromBytes(read, profileData)) return;
                WriteSave(SavePath(peerRpc, read.GetName()), profileData);
            }

            // Keeps the inventory a client had at logout beside its character's save.
            public static void onReceivedInventory(ZRpc peerRpc, byte[] inventory)
            {
                ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeers().Find(candidate => candidate.m_rpc == peerRpc) : null;
                if (peer == null) return;
                string path = Path.ChangeExtension(SavePath(peerRpc, peer.m_playerName), ".inventory");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, inventory);
            }

            private static string SavePath(ZRpc peerRpc, string name) =>
                Path.Combine(Utils.CharacterSavePath, Utils.GetPlayerID(peerRpc.GetSocket().GetHostName()) + "_" + name.ToLower() + ".fch");

            // A save holds the data's length, the data, the hash's length and the hash.
            private static void WriteSave(string path, byte[] data)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using BinaryWriter writer = new(File.Create(path));
                byte[] hash = new ZPackage(data).GenerateHash();
                writer.Write(data.Length);
                writer.Write(data);
                writer.Write(hash.Length);
                writer.Write(hash);
            }

            private static byte[] ReadSave(string path)
            {
                using BinaryReader reader = new(File.OpenRead(path));
                return reader.ReadBytes(reader.ReadInt32());
            }
        }
    }
}
