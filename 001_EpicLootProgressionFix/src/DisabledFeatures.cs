/*
 * Keeps one reason per turned-off feature and logs an error only when a feature's reason is new or
 * has changed. Summary joins all reasons one per line and is null when none are set.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace EpicLootProgressionFix;

internal static class DisabledFeatures
{
    private static readonly Dictionary<string, string> reasons = new Dictionary<string, string>();
    private static ManualLogSource logger;

    internal static string Summary => reasons.Count == 0 ? null :
        string.Join("\n", reasons.Select(pair => pair.Key + ": " + pair.Value));

    internal static void Initialize(ManualLogSource log) => logger = log;

    internal static void Set(string feature, string reason)
    {
        // A null reason turns the feature back on without logging.
        if (reason == null)
        {
            reasons.Remove(feature);
            return;
        }
        if (reasons.TryGetValue(feature, out string current) && current == reason) return;

        reasons[feature] = reason;
        logger?.LogError(feature + " turned off: " + reason);
    }
}
