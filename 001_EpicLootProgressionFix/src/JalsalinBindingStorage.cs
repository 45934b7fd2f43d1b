/*
 * Runs only when the plugin with the listed id is loaded. It redirects that plugin's static
 * HomePath getter to homes.dat in a directory under the BepInEx root, and moves old files out of
 * the config folder. The getter must be static and return string, or initialization throws. The
 * prefix sets the result and skips the original getter.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class JalsalinBindingStorage
{
    private static string bindingPath;

    internal static void Initialize(Harmony harmony, ManualLogSource logger)
    {
        if (!PluginIds.TryGet("renbevia.valheim.jalsalin", out PluginInfo plugin))
            return;
        MethodInfo getter = AccessTools.PropertyGetter(plugin.Instance.GetType().Assembly.GetType("Jalsalin.Home", true), "HomePath");
        if (getter == null || !getter.IsStatic || getter.ReturnType != typeof(string))
            throw new MissingMemberException("Jalsalin binding storage API changed.");
        string directory = Path.Combine(Paths.BepInExRootPath, "jalsalin-state");
        _ = Directory.CreateDirectory(directory);
        bindingPath = Path.Combine(directory, "homes.dat");
        harmony.Patch(getter, prefix: new HarmonyMethod(typeof(JalsalinBindingStorage), nameof(HomePath)));
        foreach (string file in new[] { "jalsalin-home.txt", "threshold-home.txt", "boon-home.txt" })
        {
            string legacy = Path.Combine(Paths.ConfigPath, file);
            if (!File.Exists(legacy))
                continue;
            // When homes.dat does not exist yet, only the first existing legacy file, in array
            // order, is copied into it. Each legacy file is then renamed with a UTC ticks suffix,
            // so it is not migrated again.
            if (!File.Exists(bindingPath))
                File.Copy(legacy, bindingPath);
            File.Move(legacy, Path.Combine(directory,
                Path.GetFileNameWithoutExtension(file) + "-" + DateTime.UtcNow.Ticks + ".dat"));
        }
        logger.LogInfo("Jalsalin bindings persist in BepInEx/jalsalin-state/homes.dat outside Gale-managed config.");
    }
    private static bool HomePath(ref string __result)
    {
        __result = bindingPath;
        return false;
    }
}
