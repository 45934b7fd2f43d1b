/*
 * Builds this machine's plugin report, one GUID|version line per plugin with a live instance, and
 * works out how a joining client's report differs from the expected list. Expected lines come from
 * client-plugins.txt in the config folder, together with server plugins not admitted by
 * jalsalin-mods.txt. Without that file, only this plugin's own line is expected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace EpicLootProgressionFix;

// Compares the plugins a joining client runs with the server's list.
internal static partial class ClientPlugins
{
    private const int LongestReport = 65536;

    internal const string Refusal = "Your mods don't match this server. "
        + "Start the game with Launch modded in Gale to get the current pack.";

    /// <summary>
    /// Plugins with a null Instance are left out of the report.
    /// </summary>
    internal static string Report => string.Join("\n", Chainloader.PluginInfos.Values
        .Where(plugin => plugin.Instance != null)
        .Select(plugin => plugin.Metadata.GUID + "|" + plugin.Metadata.Version));

    internal static string Difference(string report, ManualLogSource logger)
    {
        string allowed = Path.Combine(Paths.ConfigPath, "client-plugins.txt");
        if (File.Exists(allowed))
        {
            string jalsalin = Path.Combine(Paths.ConfigPath, "jalsalin-mods.txt");
            // The server-only argument maps each remaining server GUID to its display name.
            return Compare(File.ReadAllLines(allowed), report,
                ServerOnly(Chainloader.PluginInfos.ToDictionary(plugin => plugin.Key, plugin => plugin.Value.Metadata.Name),
                    File.Exists(jalsalin) ? File.ReadAllLines(jalsalin) : new string[0]));
        }

        // Without a list, only this plugin's own version is compared.
        logger.LogWarning("This server has no client-plugins.txt, so only Progression Fix's version is compared.");
        // Looked up by this plugin's own GUID; the expected line adds its name as a third field.
        BepInPlugin self = Chainloader.PluginInfos["valheim.epiclootprogressionfix"].Metadata;
        return Compare(new[] { self.GUID + "|" + self.Version + "|" + self.Name }, report, new Dictionary<string, string>());
    }

    /// <summary>
    /// Null when the report holds every expected GUID|version line and every server-only GUID;
    /// otherwise the refusal with each difference. Other client plugins are not compared. Blank
    /// lines and '#' comments in the expected list are skipped, and a third field names the plugin.
    /// </summary>
    internal static string Compare(string[] expectedLines, string report, Dictionary<string, string> serverOnly)
    {
        if (report == null || report.Length > LongestReport) return Refusal + " The client's plugin report is missing or too long.";
        Dictionary<string, string> client = new Dictionary<string, string>();
        foreach (string[] fields in report.Split('\n').Select(line => line.Trim().Split('|')).Where(fields => fields[0].Length > 0))
            client[fields[0]] = fields.Length > 1 ? fields[1] : "";
        Dictionary<string, (string Version, string Name)> expected = new Dictionary<string, (string, string)>();
        foreach (string[] fields in expectedLines.Select(line => line.Split('#')[0].Trim().Split('|')).Where(fields => fields[0].Length > 0))
            expected[fields[0]] = (fields.Length > 1 ? fields[1] : "", fields.Length > 2 ? fields[2] : serverOnly.TryGetValue(fields[0], out string name) ? name : fields[0]);
        List<string> missing = expected.Where(plugin => !client.ContainsKey(plugin.Key)).Select(plugin => plugin.Value.Name + " " + plugin.Value.Version)
            .Concat(serverOnly.Where(plugin => !expected.ContainsKey(plugin.Key) && !client.ContainsKey(plugin.Key)).Select(plugin => plugin.Value)).ToList();
        List<string> versions = expected.Where(plugin => client.TryGetValue(plugin.Key, out string version) && version != plugin.Value.Version)
            .Select(plugin => $"{plugin.Value.Name} {client[plugin.Key]} (server {plugin.Value.Version})").ToList();
        if (missing.Count + versions.Count == 0) return null;
        return Refusal + (missing.Count > 0 ? " Missing: " + string.Join(", ", missing) + "." : "")
            + (versions.Count > 0 ? " Different versions: " + string.Join(", ", versions) + "." : "");
    }

    // Server plugins named in jalsalin-mods.txt are left out; anything after '#' is ignored.
    internal static Dictionary<string, string> ServerOnly(IDictionary<string, string> serverPlugins, string[] jalsalinLines)
    {
        // Example: the line "a.b # note" admits "a.b", while blank and comment-only lines are
        // dropped; matching is case-sensitive.
        HashSet<string> admitted = new HashSet<string>(jalsalinLines.Select(line => line.Split('#')[0].Trim()).Where(guid => guid.Length > 0));
        return serverPlugins.Where(plugin => !admitted.Contains(plugin.Key)).ToDictionary(plugin => plugin.Key, plugin => plugin.Value);
    }
}
