/*
 * Adds compatibility patches to other installed BepInEx plugins. Each plugin is looked up by its
 * ID, and its members are found by type and member name. Each Initialize returns quietly when its
 * plugin is absent and throws when an expected member is missing, so load fails instead of leaving
 * a partial patch. ComfortMe's badge Refresh is skipped while the Hud and snapshot object match
 * the last draw; the record is set after the build UI redraw and cleared by HideAll and by the
 * game's piece button update. DiscordConnector's log stream is flushed before its log file is read
 * in full, StarLevelSystem's night bonus becomes 1 outside night, and Better Beehives' queen bee
 * roll runs only for listed prefabs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>
/// One drawn snapshot is valid until it changes or the Hud it was drawn for
/// changes. Missing members fail startup.
/// </summary>
internal static class ComfortBadgeRefresh
{
    /// <summary>
    /// Compared by reference, so a newly built snapshot with equal contents still counts as a
    /// change; null means nothing is recorded.
    /// </summary>
    private static object drawnSnapshot;
    private static Hud drawnHud;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGetExact("modauthor_a.comfortme", "1.2.2", out BepInEx.PluginInfo info)) return;
        Assembly suppliedApi = info.Instance.GetType().Assembly;
        Type type = suppliedApi.GetType("ComfortMe.BuildHudBadge");
        Type snapshotType = suppliedApi.GetType("ComfortMe.ComfortSnapshot");
        MethodInfo redraw = type == null || snapshotType == null ? null : AccessTools.Method(type, "Refresh", new[] { typeof(Hud), snapshotType });
        MethodInfo drawButtons = type == null ? null : AccessTools.Method(type, "RefreshBuildUi");
        MethodInfo remove = type == null ? null : AccessTools.Method(type, "HideAll", new[] { typeof(Hud) });
        // If any of the three members is missing, this throws before anything is patched, so the
        // skip is never installed without the calls that clear it.
        if (redraw == null || drawButtons == null || remove == null)
            throw new InvalidOperationException("ComfortMe's build menu badges changed.");
        harmony.Patch(redraw, prefix: new HarmonyMethod(typeof(ComfortBadgeRefresh), nameof(SnapshotChanged)));
        harmony.Patch(drawButtons, postfix: new HarmonyMethod(typeof(ComfortBadgeRefresh), nameof(Drawn)));
        harmony.Patch(remove, postfix: new HarmonyMethod(typeof(ComfortBadgeRefresh), nameof(Forget)));
        // Each UpdatePieceButtons call clears the record before it runs, so the Refresh after it
        // is not skipped.
        harmony.Patch(AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons"), prefix: new HarmonyMethod(typeof(ComfortBadgeRefresh), nameof(Forget)));
        log.LogInfo("ComfortMe's build menu badges are redrawn only when comfort around the player changes.");
    }

    private static bool SnapshotChanged(Hud __0, object __1)
    {
        // Harmony runs Refresh only when this returns true. For example, a second call with the
        // same Hud and the same snapshot object returns false and the badges stay as drawn; a null
        // snapshot, another Hud or a cleared record returns true.
        return __1 == null || __1 != drawnSnapshot || __0 != drawnHud;
    }

    /// <summary>
    /// Records the first two arguments of RefreshBuildUi as the drawn state. As a postfix it runs
    /// after the redraw has finished.
    /// </summary>
    private static void Drawn(Hud __0, object __1)
    {
        drawnHud = __0;
        drawnSnapshot = __1;
    }

    /// <summary>
    /// Clearing only the snapshot is enough: SnapshotChanged then returns true for any Hud.
    /// </summary>
    private static void Forget() { drawnSnapshot = null; }
}

/// <summary>
/// Flushes DiscordConnector's LiteDB log stream before the engine reads the
/// whole log file back.
/// </summary>
internal static class DiscordConnectorCheckpoint
{
    /// <summary>
    /// DiskService's lazily created writer stream, read from each instance in FlushLog.
    /// </summary>
    private static FieldInfo writer;
    private static object logOrigin;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGetExact("modauthor_b.DiscordConnector", "3.1.3", out BepInEx.PluginInfo info)) return;
        Assembly assembly = info.Instance.GetType().Assembly;
        Type disk = assembly.GetType("LiteDB.Engine.DiskService");
        Type origin = assembly.GetType("LiteDB.Engine.FileOrigin");
        writer = AccessTools.Field(disk, "_writer");
        MethodInfo read = origin == null ? null : AccessTools.Method(disk, "ReadFull", new[] { origin });
        if (writer == null || writer.FieldType != typeof(Lazy<System.IO.Stream>) || read == null)
            throw new InvalidOperationException("DiscordConnector database API changed.");
        // A missing enum member fails during load.
        logOrigin = Enum.Parse(origin, "Log");
        harmony.Patch(read, prefix: new HarmonyMethod(typeof(DiscordConnectorCheckpoint), nameof(FlushLog)));
        log.LogInfo("DiscordConnector records log is flushed before checkpoints.");
    }

    private static void FlushLog(object __instance, object[] __args)
    {
        // Only full reads of the Log origin are affected; Equals compares the boxed enum values,
        // so reads of other origins pass through untouched.
        if (!Equals(__args[0], logOrigin)) return;
        var stream = (Lazy<System.IO.Stream>)writer.GetValue(__instance);
        // A Lazy whose value was never created has no writes to flush, and reading Value here
        // would create the stream.
        if (!stream.IsValueCreated) return;
        // Locks on the stream object itself while flushing it.
        lock (stream.Value) stream.Value.Flush();
    }
}

/// <summary>
/// StarLevelSystem's night bonus applies only while it is actually night.
/// </summary>
internal static class NightLevelUpChances
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue("MidnightsFX.StarLevelSystem", out BepInEx.PluginInfo info)) return;
        Type age = typeof(SortedDictionary<int, float>);
        MethodInfo roll = AccessTools.Method(info.Instance.GetType().Assembly.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection"),
            "DetermineLevelRollResult", new[] { typeof(float), typeof(int), age, age, typeof(float), typeof(float), typeof(float) });
        // Harmony binds the prefix's nightBonus argument by parameter name, so the name at index 5
        // is checked along with the signature and return type.
        if (roll == null || roll.ReturnType != typeof(int) || roll.GetParameters()[5].Name != "nightBonus")
            throw new InvalidOperationException("StarLevelSystem's level roll changed.");
        harmony.Patch(roll, prefix: new HarmonyMethod(typeof(NightLevelUpChances), nameof(OnlyAtNight)));
    }

    private static void OnlyAtNight(ref float nightBonus)
    {
        // At night the value passes through unchanged; at any other time the roll receives 1.
        if (!EnvMan.IsNight()) nightBonus = 1f;
    }
}

/// <summary>
/// Better Beehives adds queen bees only to the pieces its Beehive Prefabs
/// setting lists.
/// </summary>
internal static class BeehiveQueenBees
{
    private static ConfigEntry<string> hives;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        if (!Chainloader.PluginInfos.TryGetValue("modauthor_d.betterbeehives", out BepInEx.PluginInfo info)) return;
        Assembly assembly = info.Instance.GetType().Assembly;
        MethodInfo method = AccessTools.Method(assembly.GetType("BetterBeehives.Data.Helper"), "ShouldAddQueenBee",
            new[] { typeof(Beehive), typeof(int) });
        FieldInfo list = AccessTools.Field(assembly.GetType("BetterBeehives.Data.ConfigManager"), "BeehivePrefabs");
        if (method == null || method.ReturnType != typeof(bool) ||
            list == null || list.FieldType != typeof(ConfigEntry<string>))
            throw new InvalidOperationException("Better Beehives' queen bee roll moved.");
        // The ConfigEntry object is kept and its Value is read on every roll, so edits to the
        // setting apply without reloading.
        hives = (ConfigEntry<string>)list.GetValue(null);
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(BeehiveQueenBees), nameof(OnlyListedHives)));
        log.LogInfo("Better Beehives' queen bees come only from the pieces its Beehive Prefabs setting lists.");
    }

    private static bool OnlyListedHives(Beehive beehive, ref bool __result)
    {
        string prefab = Utils.GetPrefabName(beehive.gameObject);
        // Entries are trimmed and matched ignoring case. With "Beehive, MyHive", a piece named
        // myhive matches the second entry and the original roll runs.
        foreach (string name in hives.Value.Split(','))
            if (name.Trim().Equals(prefab, StringComparison.OrdinalIgnoreCase)) return true;

        // Unlisted pieces skip Better Beehives' roll and report no queen bee.
        __result = false;
        return false;
    }
}
