/*
 * Reroutes one mod's asynchronous log-file writes through a single background thread so lines are
 * appended one at a time, in order. Initialize watches assembly loads, and when DiscordConnector
 * appears it checks the logger's members, skips if its prefix is already installed, caches the two
 * static fields, and installs the prefix. Each intercepted call reads the current path and logger,
 * queues a formatted line through Write, and returns at once. The writer thread drains the queue
 * in batches and reports failed appends through the line's own logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;

namespace EpicLootProgressionFix.Preloader
{
    public static class DiscordConnectorFileLog
    {
        private const string HarmonyId = "valheim.epiclootprogressionfix.discord-file-log";
        /// <summary>
        /// Guards waiting and writer, and is also the monitor the writer thread waits on.
        /// </summary>
        private static readonly object writes = new object();
        private static readonly List<Line> waiting = new List<Line>();
        private static Thread writer;
        private static FieldInfo logPathField;
        private static FieldInfo loggerField;

        private sealed class Line
        {
            internal string Path;
            internal string Text;
            internal ManualLogSource Log;
        }

        /// <summary>
        /// BepInEx preloader patchers must expose these two members; the real work happens at
        /// runtime through Harmony.
        /// </summary>
        public static IEnumerable<string> TargetDLLs => Array.Empty<string>();

        public static void Patch(AssemblyDefinition assembly)
        {
        }

        public static void Initialize()
        {
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (args.LoadedAssembly.GetName().Name != "DiscordConnector")
                return;

            Type type = args.LoadedAssembly.GetType("DiscordConnector.Common.VdcLogger", true);
            FieldInfo pathField = AccessTools.Field(type, "s_logFilePath");
            FieldInfo fieldLogger = AccessTools.Field(type, "s_logger");
            MethodInfo original = AccessTools.DeclaredMethod(
                type,
                "LogToFileAsync",
                new[] { typeof(string), typeof(string) });
            // Fails loudly if any member is missing or has a different type, instead of installing
            // a prefix whose signature no longer matches.
            if (pathField?.FieldType != typeof(string)
                || fieldLogger?.FieldType != typeof(ManualLogSource)
                || original?.ReturnType != typeof(Task))
                throw new InvalidOperationException("DiscordConnector's file logger changed.");

            // A second load event would otherwise install a second copy of the prefix.
            Patches info = Harmony.GetPatchInfo(original);
            foreach (Patch patch in info?.Prefixes ?? Enumerable.Empty<Patch>())
                if (patch.owner == HarmonyId)
                    return;

            logPathField = pathField;
            loggerField = fieldLogger;
            new Harmony(HarmonyId).Patch(
                original,
                prefix: new HarmonyMethod(typeof(DiscordConnectorFileLog), nameof(QueueWrite)));
            Logger.CreateLogSource("Progression Fix preloader")
                .LogInfo("DiscordConnector file writes are serialized before startup.");
        }

        /// <summary>
        /// Path and logger are read on every call, so later changes to those fields apply to the
        /// next line. Returning false skips the original method.
        /// </summary>
        private static bool QueueWrite(string severity, string message, ref Task __result)
        {
            __result = Write(
                (string)logPathField.GetValue(null),
                (ManualLogSource)loggerField.GetValue(null),
                severity,
                message);
            return false;
        }

        private static Task Write(string path, ManualLogSource log, string severity, string message)
        {
            // The timestamp is taken when the line is queued, not when it reaches the disk.
            Line line = new Line
            {
                Path = path,
                Log = log,
                Text = $"{DateTime.Now} [{severity}]: {message}"
            };
            lock (writes)
            {
                // Created under the lock, so only one writer thread is ever started.
                if (writer == null)
                {
                    writer = new Thread(Run) { IsBackground = true, Name = "DiscordConnector log writes" };
                    writer.Start();
                }

                waiting.Add(line);
                Monitor.Pulse(writes);
            }
            // Callers never wait for the disk write, and write errors never surface through this
            // task.
            return Task.CompletedTask;
        }

        private static void Run()
        {
            while (true)
            {
                Line[] lines;
                lock (writes)
                {
                    // The loop guards against waking with nothing queued.
                    while (waiting.Count == 0)
                        Monitor.Wait(writes);
                    // Lines are swapped out under the lock and written outside it, so callers
                    // never block on file I/O. For example, three lines queued during one write
                    // become the next batch, written in order.
                    lines = waiting.ToArray();
                    waiting.Clear();
                }

                foreach (Line line in lines)
                    try
                    {
                        // Each line opens its own file in append mode, since each line carries its
                        // own path.
                        using (StreamWriter stream = new StreamWriter(line.Path, true))
                            stream.WriteLine(line.Text);
                    }
                    catch (Exception error)
                    {
                        // A failed line is reported and dropped, and the batch continues with the
                        // next line.
                        line.Log.LogError("Error writing to log file: " + error.Message);
                    }
            }
        }
    }
}
