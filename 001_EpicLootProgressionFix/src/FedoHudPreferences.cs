/*
 * Moves FedoHud's bool toggles and its float position settings, except those starting with
 * _playerStats, into a personal config file under the BepInEx root. Each matching field on the
 * plugin instance gets an entry bound in that file, seeded from the shared entry. Swapping the
 * field to the new entry and back is handed to IntegrationChanges.Defer as a pair of actions.
 * Save-on-set is handed over the same way after all bindings, and the file is saved once.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class FedoHudPreferences
{
    internal static void Initialize(ManualLogSource log)
    {
        if (!PluginIds.TryGet("fedo.hud", out var plugin))
        {
            return;
        }

        // SaveOnConfigSet stays off while binding, so the Bind calls below don't each write the
        // file.
        var personal = new ConfigFile(
            Path.Combine(Paths.BepInExRootPath, "fedo-hud-state", "preferences.dat"),
            false)
        {
            SaveOnConfigSet = false
        };

        foreach (var field in AccessTools.GetDeclaredFields(plugin.Instance.GetType()))
        {
            if (field.FieldType == typeof(ConfigEntry<bool>))
            {
                var shared = (ConfigEntry<bool>)field.GetValue(plugin.Instance);
                // If the personal file already holds a value, that value wins. The shared value
                // only serves as the default for a new entry.
                var selected = personal.Bind(shared.Definition, shared.Value, shared.Description);
                IntegrationChanges.Defer(
                    () => field.SetValue(plugin.Instance, selected),
                    () => field.SetValue(plugin.Instance, shared));
            }
            else if (field.FieldType == typeof(ConfigEntry<float>)
                && field.Name.Contains("Position")
                && !field.Name.StartsWith("_playerStats", StringComparison.Ordinal))
            {
                var shared = (ConfigEntry<float>)field.GetValue(plugin.Instance);
                var selected = personal.Bind(shared.Definition, shared.Value, shared.Description);
                IntegrationChanges.Defer(
                    () => field.SetValue(plugin.Instance, selected),
                    () => field.SetValue(plugin.Instance, shared));
            }
        }

        IntegrationChanges.Defer(() => personal.SaveOnConfigSet = true, () => personal.SaveOnConfigSet = false);
        IntegrationChanges.Save(personal);

        log.LogInfo("FedoHud toggles and overlay positions are stored outside shared config in BepInEx/fedo-hud-state/preferences.dat.");
    }
}
