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

    // Server plugins named in jalsalin-mods.txt are left out; anything after '#' is ignored.
    internal static Dictionary<string, string> ServerOnly(IDictionary<string, string> serverPlugins, string[] jalsalinLines)
    {
        // Example: the line "a.b # note" admits "a.b", while blank and comment-only lines are
        // dropped; matching is case-sensitive.
        HashSet<string> admitted = new HashSet<string>(jalsalinLines.Select(line => line.Split('#')[0].Trim()).Where(guid => guid.Length > 0));
        return serverPlugins.Where(plugin => !admitted.Contains(plugin.Key)).ToDictionary(plugin => plugin.Key, plugin => plugin.Value);
    }
}
