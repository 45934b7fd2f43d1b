// Stand-in for the FastLink plug-in: the server list file, read again whenever it changes, whose
// servers the start menu shows and queries for their status.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FastLink.Net;
using FastLink.Util;
using HarmonyLib;

namespace FastLink
{
    [BepInPlugin("Azumatt.FastLink", "FastLink", "1.5.3")]
    public class FastLinkPlugin : BaseUnityPlugin
    {
        public static readonly List<Definition> Servers = new List<Definition>();
        private DateTime readAt;

        // One server a line: name:address:port:password.
        public static string ServersFile => Path.Combine(Paths.ConfigPath, "Azumatt.FastLink_servers.yml");

        public void Awake()
        {
            new Harmony("Azumatt.FastLink").PatchAll(typeof(FastLinkPlugin).Assembly);
        }

        // Reads the list again once its file changed; the status service polls every frame.
        public void Update()
        {
            DateTime written = File.Exists(ServersFile) ? File.GetLastWriteTimeUtc(ServersFile) : DateTime.MinValue;
            if (written != readAt)
            {
                readAt = written;
                ReadNewServers();
            }
            ServerStatusService.Tick();
        }

        public void ReadNewServers()
        {
            Servers.Clear();
            if (!File.Exists(ServersFile)) return;
            foreach (string line in File.ReadAllLines(ServersFile))
            {
                Definition server = Definition.Parse(line);
                if (server != null && ServerList.Find(server.Name) == null) Servers.Add(server);
            }
            Servers.Sort(ServerList.CompareNames);
        }

        // The start menu warms up the status of the listed servers.
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
        public static class FejdStartup_Awake_Patch
        {
            public static void Postfix() => QuickJoin.Prewarm();
        }
    }

    public class Definition
    {
        public string Name = "";
        public string Address = "";
        public ushort Port;
        public string Password = "";

        public static Definition Parse(string line)
        {
            string[] parts = line.Split(':');
            if (parts.Length < 3 || !ushort.TryParse(parts[2], out ushort port)) return null;
            return new Definition { Name = parts[0].Trim(), Address = HostNames.Normalize(parts[1]), Port = port, Password = parts.Length > 3 ? parts[3] : "" };
        }

        public string Key => Address + ":" + Port;

        public bool HasName(string name) => Name.ToLower() == name.ToLower();
    }

    // Name comparisons of the server list; case does not count.
    public static class ServerList
    {
        public static Definition Find(string name) => FastLinkPlugin.Servers.Find(server => server.HasName(name));

        public static int CompareNames(Definition a, Definition b) => string.CompareOrdinal(a.Name.ToLower(), b.Name.ToLower());

        public static List<Definition> Filter(string text)
        {
            string wanted = text.ToLower();
            return FastLinkPlugin.Servers.FindAll(server => server.Name.ToLower().Contains(wanted));
        }

        public static bool SameAddress(Definition a, Definition b) => a.Address.ToLower() == b.Address.ToLower() && a.Port == b.Port;

        public static bool IsListed(string address) => FastLinkPlugin.Servers.Exists(server => server.Address == address.ToLower());
    }

    public static class HostNames
    {
        public static string Normalize(string host) => host.Trim().ToLower();

        public static bool IsLocal(string host) => host.ToLower() == "localhost";
    }

    // Which character joins: the one named for the server, chosen by name whatever its case.
    public static class CharacterNames
    {
        public static bool IsSame(string a, string b) => a.ToLower() == b.ToLower();

        public static string Key(string character, Definition server) => character.ToLower() + "@" + server.Key;

        public static bool StartsWith(string character, string prefix) => character.ToLower().StartsWith(prefix.ToLower(), StringComparison.Ordinal);
    }

    // Mod names that a server requires, compared with the installed ones whatever their case.
    public static class ModNames
    {
        public static bool IsInstalled(string mod) => Chainloader.PluginInfosNames().Contains(mod.ToLower());

        public static List<string> Missing(IEnumerable<string> required)
        {
            List<string> missing = new List<string>();
            foreach (string mod in required) if (!Chainloader.PluginInfosNames().Contains(mod.ToLower())) missing.Add(mod);
            return missing;
        }
    }

    internal static class Chainloader
    {
        internal static HashSet<string> PluginInfosNames()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values) names.Add(info.Metadata.Name.ToLowerInvariant());
            return names;
        }
    }
}

namespace FastLink.Net
{
    // The listed servers' status: each query is counted per server until an answer is cached.
    public static class ServerStatusService
    {
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        private static readonly Dictionary<string, int> _retries = new Dictionary<string, int>();
        public static int Queries;

        public static void Tick()
        {
            foreach (Definition server in FastLinkPlugin.Servers) Query(server);
        }

        public static void Query(Definition server)
        {
            if (_cache.ContainsKey(server.Key)) return;
            Queries++;
            _retries[server.Key] = _retries.TryGetValue(server.Key, out int tries) ? tries + 1 : 1;
            _cache[server.Key] = "queried";
        }

        public static bool Known(Definition server) => _cache.ContainsKey(server.Key);

        public static void ClearCache() => _cache.Clear();
    }
}

namespace FastLink.Util
{
    public static class QuickJoin
    {
        public static void Prewarm()
        {
            foreach (Definition server in FastLinkPlugin.Servers) ServerStatusService.Query(server);
        }
    }
}
