/*
 * Patches the Fast Link plugin's server reload through reflection; Harmony calls Prepare first, so
 * the whole patch is skipped when that plugin is not loaded.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class FastLinkMenuReload
{
    // Applies only to players using the external Fast Link plugin; it is not a required dependency.
    private static bool Prepare() => PluginIds.TryGet("Azumatt.FastLink", out _);

    /// <summary>
    /// The method is found by name on the plugin instance's runtime type, so renaming it there
    /// makes this lookup return null.
    /// </summary>
    private static System.Reflection.MethodBase? TargetMethod() =>
        PluginIds.TryGet("Azumatt.FastLink", out var plugin)
            ? AccessTools.Method(plugin.Instance.GetType(), "ReadNewServers")
            : null;

    // Read the server list only while Valheim's startup menu is open; skip it when that menu is closed.
    private static bool Prefix() => FejdStartup.instance != null;
}
