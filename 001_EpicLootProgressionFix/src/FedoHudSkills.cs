/*
 * Moves FedoHud's text settings about skills into a personal config file under the BepInEx root,
 * as FedoHudPreferences does for its toggles and overlay positions, so each player keeps their own
 * choice of shown skills.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class FedoHudSkills
{
    internal static void Initialize(ManualLogSource log)
    {
        if (!PluginIds.TryGet("fedo.hud", out var plugin))
        {
            return;
        }

        var personal = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "fedo-hud-state", "skills.dat"), false) { SaveOnConfigSet = false };
        foreach (var field in AccessTools.GetDeclaredFields(plugin.Instance.GetType()))
        {
            if (field.FieldType != typeof(ConfigEntry<string>) || !field.Name.Contains("Skill"))
            {
                continue;
            }

            var shared = (ConfigEntry<string>)field.GetValue(plugin.Instance);
            var selected = personal.Bind(shared.Definition, shared.Value, shared.Description);
            IntegrationChanges.Defer(() => field.SetValue(plugin.Instance, selected), () => field.SetValue(plugin.Instance, shared));
        }

        IntegrationChanges.Defer(() => personal.SaveOnConfigSet = true, () => personal.SaveOnConfigSet = false);
        IntegrationChanges.Save(personal);
        log.LogInfo("FedoHud skill choices are stored outside shared config in BepInEx/fedo-hud-state/skills.dat.");
    }
}
