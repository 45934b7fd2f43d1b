/*
 * Stops a server-status plugin from polling while the main menu is not showing. Initialize finds
 * the plugin by id, resolves its status service and quick-join types, and places MenuOnly in front
 * of the prewarm and tick methods. The first blocked call after leaving the menu clears the
 * service cache and its retry table once.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class ServerListQueries
{
    private static Action clear;
    private static IDictionary retries;
    private static bool paused;

    internal static void Initialize(IntegrationPatches harmony)
    {
        // Without the plugin, nothing is patched.
        if (!PluginIds.TryGet("Azumatt.FastLink", out var plugin))
        {
            return;
        }

        var fastLink = plugin.Instance.GetType().Assembly;
        // Passing true makes GetType throw when the type is missing.
        var service = fastLink.GetType("FastLink.Net.ServerStatusService", true);
        var quickJoin = fastLink.GetType("FastLink.Util.QuickJoin", true);
        var prewarm = AccessTools.Method(quickJoin, "Prewarm");
        var clear = AccessTools.Method(service, "ClearCache");
        retries = AccessTools.Field(service, "_retries")?.GetValue(null) as
            IDictionary;
        // Missing cache or retry members stop setup with an exception before any method is
        // patched.
        if (clear == null || retries == null)
        {
            throw new InvalidOperationException("FastLink's status queries changed.");
        }

        ServerListQueries.clear = AccessTools.MethodDelegate<Action>(clear);
        var preventNetwork = new HarmonyMethod(typeof(ServerListQueries),
            nameof(MenuOnly));
        harmony.Patch(prewarm, prefix: preventNetwork);
        harmony.Patch(AccessTools.Method(service, "Tick"),
            prefix: preventNetwork);
    }

    private static bool MenuOnly()
    {
        // Polling is allowed only while the start screen exists and no game is running.
        if (FejdStartup.instance && !Game.instance)
        {
            paused = false;
            return true;
        }

        // The paused flag makes the cleanup run once per stay outside the menu rather than on
        // every blocked call.
        if (!paused)
        {
            paused = true;
            clear();
            retries.Clear();
        }

        return false;
    }
}
