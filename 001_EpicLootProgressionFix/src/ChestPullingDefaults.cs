/*
 * Runs as a prefix on AzuCraftyBoxes' pull-mode reader and writes the player's custom data before
 * that reader looks at it. Without the plugin nothing is patched, and a missing reader stops setup
 * with an exception.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // Seeds AzuCraftyBoxes' per-player pulling mode from the configured default when the
    // player has never set one. A value already present is left alone.
    internal static class ChestPullingDefaults
    {
        private const string ModeKey = "ACB_PreventPulling";

        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo instance)) return;
            MethodInfo mode = AccessTools.Method(instance.Instance.GetType().Assembly.GetType("AzuCraftyBoxes.Util.PlayerPullingExtensions", true), "GetPullMode", new[] { typeof(Player) });
            if (mode == null) throw new MissingMethodException("AzuCraftyBoxes' pulling-mode reader changed.");
            harmony.Patch(mode, new HarmonyMethod(typeof(ChestPullingDefaults), nameof(ApplyMissingDefault)));
        }

        private static void ApplyMissingDefault(Player __0)
        {
            if (__0.m_customData.ContainsKey(ModeKey)) return;
            string option = Plugin.DefaultChestPullingMode.Value;
            // Inherit writes nothing; Off stores "0", All stores "1", and any other option stores
            // "2".
            if (option != "Inherit") __0.m_customData[ModeKey] = option == "Off" ? "0" : option == "All" ? "1" : "2";
        }
    }
}
