/*
 * Before the connector plugin's bundled LiteDB engine reads its whole log file, flushes the
 * engine's buffered writer stream so that written but buffered data reaches the file first.
 * Initialize checks the private field and method it needs and throws if either differs.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class DiscordConnectorRecords
{
    private static FieldInfo writer;
    private static object logOrigin;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("nwesterhausen.DiscordConnector", out BepInEx.PluginInfo info)) return;

        Assembly assembly = info.Instance.GetType().Assembly;
        Type disk = assembly.GetType("LiteDB.Engine.DiskService");
        Type origin = assembly.GetType("LiteDB.Engine.FileOrigin");
        writer = AccessTools.Field(disk, "_writer");
        MethodInfo read = origin == null ? null : AccessTools.Method(disk, "ReadFull", new[] { origin });
        if (writer == null || writer.FieldType != typeof(Lazy<Stream>) || read == null)
            throw new InvalidOperationException("DiscordConnector database API changed.");

        // The origin is parsed by name at run time because its enum type is known only through
        // reflection.
        logOrigin = Enum.Parse(origin, "Log");
        harmony.Patch(read, new HarmonyMethod(typeof(DiscordConnectorRecords), nameof(FlushLog)));
        log.LogInfo("DiscordConnector records log is flushed before checkpoints.");
    }

    private static void FlushLog(object __instance, object[] __args)
    {
        // Reads from other origins pass through, and a writer that was never created is left
        // uncreated.
        if (!Equals(__args[0], logOrigin)) return;
        Lazy<Stream> lazy = (Lazy<Stream>)writer.GetValue(__instance);
        if (!lazy.IsValueCreated) return;
        lock (lazy.Value) lazy.Value.Flush();
    }
}
