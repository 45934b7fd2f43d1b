/*
 * Moves the auto-pickup binding off V when the quick-slot plugin uses V for a slot. Initialize
 * looks up that plugin's six hotkey entries and postfixes every ZInput method that can load or
 * change bindings, so the check runs after each of them. It also runs the check once immediately
 * if ZInput already exists.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class AutoPickupKey
    {
        private static readonly ConfigEntry<KeyboardShortcut>[] quickSlotKeys = new ConfigEntry<KeyboardShortcut>[6];

        /// <summary>
        /// Returns without patching when the plugin is absent. A missing hotkey entry or ZInput
        /// method throws instead, so a changed layout fails at startup.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out PluginInfo plugin))
            {
                return;
            }
            for (int i = 0; i < quickSlotKeys.Length; i++)
            {
                if (!plugin.Instance.Config.TryGetEntry<KeyboardShortcut>(
                        "Hotkeys",
                        $"Quick slot hotkey {i + 1}",
                        out quickSlotKeys[i]))
                {
                    throw new InvalidOperationException("EquipmentAndQuickSlots' hotkey settings moved.");
                }
            }
            foreach (string name in new[] { "Load", "Reset", "ResetToDefault", "OnRebindComplete" })
            {
                MethodInfo method = AccessTools.Method(typeof(ZInput), name);
                if (method == null)
                {
                    throw new MissingMethodException(typeof(ZInput).FullName, name);
                }
                harmony.Patch(
                    method,
                    postfix: new HarmonyMethod(typeof(AutoPickupKey), nameof(SeparateFromQuickSlot)));
            }
            // Bindings may already be loaded before the patches exist, so the check also runs once
            // now.
            if (ZInput.instance != null)
            {
                SeparateFromQuickSlot(ZInput.instance);
            }
            log.LogInfo("Auto pickup uses right bracket when V overlaps a quick slot; other personal bindings stay unchanged.");
        }

        /// <summary>
        /// The quick-slot keys are read live from their config entries, so changes there apply at
        /// the next load or rebind. Only a binding still exactly on the V keyboard path, compared
        /// case-insensitively, is moved; any other binding stays as it is.
        /// </summary>
        private static void SeparateFromQuickSlot(ZInput __instance)
        {
            if (!quickSlotKeys.Any(key => key.Value.MainKey == KeyCode.V))
            {
                return;
            }
            ZInput.ButtonDef button = __instance.GetButtonDef("AutoPickup");
            if (button != null &&
                string.Equals(button.GetActionPath(true), "<Keyboard>/v", StringComparison.OrdinalIgnoreCase))
            {
                button.Rebind("<Keyboard>/rightBracket");
            }
        }
    }
}
