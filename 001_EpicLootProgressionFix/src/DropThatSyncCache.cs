/*
 * Initialize resolves Drop That's serializer and the Templates getter of both config message
 * types, then adds a prefix and a postfix to SerializeAndCompress. The prefix reads the message's
 * Templates object into __state. If the cached entry for that message type holds the same object
 * reference, the cached bytes are returned and packing is skipped. Otherwise, the postfix stores
 * the new bytes for that type.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Drop That packs the same drop tables for every joining player. Reuse the
    // packed bytes while those tables are unchanged.
    internal static class DropThatSyncCache
    {
        /// <summary>
        /// One entry per message type, holding the Templates object the bytes were packed from and
        /// the bytes themselves. A new pack replaces the entry.
        /// </summary>
        private static readonly Dictionary<Type, KeyValuePair<object, byte[]>> Packed = new();
        private static readonly Dictionary<Type, Func<object, object>> TablesOf = new();

        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet("asharppen.valheim.drop_that", out var plugin)) return;

            Assembly assembly = plugin.Instance.GetType().Assembly;
            Type serializer = assembly.GetType("ThatCore.Network.Serializer");
            MethodInfo pack = serializer == null ? null : AccessTools.Method(serializer, "SerializeAndCompress", new[] { typeof(object) });
            if (pack == null || pack.ReturnType != typeof(byte[])) throw new InvalidOperationException("Drop That's config packing changed.");

            foreach (string message in new[]
            {
                "DropThat.Drop.CharacterDropSystem.Sync.CharacterDropConfigMessage",
                "DropThat.Drop.DropTableSystem.Sync.DropTableConfigMessage"
            })
            {
                Type type = assembly.GetType(message);
                MethodInfo tables = type == null ? null : AccessTools.PropertyGetter(type, "Templates");
                if (tables == null) throw new InvalidOperationException("Drop That's " + message + " changed.");
                // tables is declared inside the loop body, so each delegate keeps its own getter.
                TablesOf[type] = sent => tables.Invoke(sent, null);
            }

            harmony.Patch(pack,
                prefix: new HarmonyMethod(typeof(DropThatSyncCache), nameof(UsePacked)),
                postfix: new HarmonyMethod(typeof(DropThatSyncCache), nameof(KeepPacked)));
            log.LogInfo("Drop That's drop tables are packed once for joining players instead of for each join.");
        }

        private static bool UsePacked(object __0, ref byte[] __result, out object __state)
        {
            __state = __0 != null && TablesOf.TryGetValue(__0.GetType(), out Func<object, object> tables)
                ? tables(__0)
                : null;
            // The comparison is a reference check, so the cache is reused only when Templates
            // returns the very same object. The final clause always evaluates to false and serves
            // only to assign the cached bytes, so a hit returns false and skips packing.
            return __state == null || !Packed.TryGetValue(__0.GetType(), out var cached)
                || cached.Key != __state
                || ((__result = cached.Value) == null && false);
        }

        private static void KeepPacked(object __0, byte[] __result, object __state)
        {
            // Objects of other types, and failed packs, are never cached.
            if (__state != null && __result != null) Packed[__0.GetType()] = new KeyValuePair<object, byte[]>(__state, __result);
        }
    }
}
