/*
 * When DiscordConnector is present, a prefix on the ReadFull method of its bundled LiteDB
 * DiskService flushes the service's lazily created writer stream, so pending records are on disk
 * before the log file is read in full. Reads of any other file origin pass through untouched.
 * Initialize checks the writer field's type and the method signature, and throws if either
 * differs.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>
    ///     Before DiscordConnector's database reads its log file in full, flush the
    ///     log writer so pending records are on disk.
    /// </summary>
    static class DiscordConnectorRecords
    {
        static System.Reflection.FieldInfo writer;
        static object logOrigin;

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet("nwesterhausen.DiscordConnector", out var plugin))
                return;

            var assembly = plugin.Instance.GetType().Assembly;
            var disk = assembly.GetType("LiteDB.Engine.DiskService");
            var origin = assembly.GetType("LiteDB.Engine.FileOrigin");

            writer = AccessTools.Field(disk, "_writer");

            var readFull = origin == null ? null : AccessTools.Method(disk, "ReadFull", new[] { origin });

            if (writer == null || writer.FieldType != typeof(Lazy<Stream>) || readFull == null)
                throw new InvalidOperationException("DiscordConnector database API changed.");

            // Enum.Parse throws if FileOrigin no longer has a member named Log.
            logOrigin = Enum.Parse(origin, "Log");
            harmony.Patch(readFull, prefix: new HarmonyMethod(typeof(DiscordConnectorRecords), nameof(FlushLog)));
            log.LogInfo("DiscordConnector records log is flushed before checkpoints.");
        }

        static void FlushLog(object __instance, object[] __args)
        {
            // __args[0] is the FileOrigin being read; only the Log origin triggers a flush.
            if (!Equals(__args[0], logOrigin))
                return;

            var log = (Lazy<Stream>)writer.GetValue(__instance);

            // A writer that was never created has nothing to flush.
            if (!log.IsValueCreated)
                return;

            // Locking the stream instance serializes this flush only with other code that locks
            // the same object.
            lock (log.Value)
                log.Value.Flush();
        }
    }
}
