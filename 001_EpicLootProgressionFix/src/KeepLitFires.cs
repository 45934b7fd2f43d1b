/*
 * Applies only when NoSmokeStayLit is loaded. Its ConfigCheck method and stationToggleKey entry
 * are taken by reflection. Its Fireplace refuel postfix is then skipped by a prefix returning
 * false, and its two hover-text postfixes run only while the toggle key is set.
 * Fireplace.UpdateFireplace is transpiled so the owner check calls OwnerBurnsFuel, which keeps
 * listed fires full. If the expected ConfigCheck or refuel postfix is missing or has another
 * shape, Initialize throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// When NoSmokeStayLit is installed, its listed fireplaces are kept at
    /// maximum fuel by the fire's owner instead of by NoSmokeStayLit's own
    /// refuel postfix, whose hover-text additions are shown only when its
    /// toggle key is set.
    internal static class KeepLitFires
    {
        /// <summary>
        /// Bound to NoSmokeStayLit's ConfigCheck and called with the fireplace name; it stays null
        /// when the plugin is absent, which makes IsKeptLit false.
        /// </summary>
        private static Func<string, bool> keepLit;
        private static ConfigEntry<KeyCode> toggleKey;

        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet("TastyChickenLegs.NoSmokeStayLit", out var plugin))
            {
                return;
            }

            var assembly = plugin.Instance.GetType().Assembly;
            var configs = assembly.GetType("NoSmokeStayLit.Patches.Configs");
            var check = AccessTools.Method(configs, "ConfigCheck", new[] { typeof(string) });
            var fire = AccessTools.Method(
                assembly.GetType("NoSmokeStayLit.Patches.KeepFueledPatch+Fireplace_UpdateFireplace_Patch"), "Postfix");
            // ConfigCheck must be a static method returning bool, and the refuel postfix must
            // return void; the hover postfixes and the toggle field are not checked here.
            if (check == null || !check.IsStatic || check.ReturnType != typeof(bool) || fire == null ||
                fire.ReturnType != typeof(void))
            {
                throw new InvalidOperationException("NoSmokeStayLit's keep-lit fires changed.");
            }

            keepLit = AccessTools.MethodDelegate<Func<string, bool>>(check);
            toggleKey = (ConfigEntry<KeyCode>)AccessTools.Field(configs, "stationToggleKey").GetValue(null);
            // The prefix returns false, so the refuel postfix body never runs.
            harmony.Patch(fire, prefix: new HarmonyMethod(typeof(KeepLitFires), nameof(SkipRefuel)));

            foreach (var transformer in new[] { "Fireplace_GetHoverText_Patch", "Smelter_GetHoverTextFuel_Patch" })
            {
                harmony.Patch(AccessTools.Method(assembly.GetType("NoSmokeStayLit.Patches.Interface_Patch+" + transformer), "Postfix"),
                    prefix: new HarmonyMethod(typeof(KeepLitFires), nameof(ShowToggle)));
            }

            harmony.Patch(AccessTools.Method(typeof(Fireplace), nameof(Fireplace.UpdateFireplace)),
                transpiler: new HarmonyMethod(typeof(KeepLitFires), nameof(Transpiler)));
            log.LogInfo("NoSmokeStayLit's keep-lit torches stay full without changing every 2 seconds.");
        }

        private static bool SkipRefuel()
        {
            return false;
        }

        private static bool ShowToggle()
        {
            // When the key is None the hover postfixes are skipped, so their text isn't added.
            return toggleKey.Value != KeyCode.None;
        }

        internal static bool IsKeptLit(Fireplace fire)
        {
            return keepLit?.Invoke(fire.name) == true;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.ReplaceOwnerCheck(instructions, typeof(Fireplace),
                AccessTools.Method(typeof(KeepLitFires), nameof(OwnerBurnsFuel)), true);
        }

        // Kept-lit fires are refilled by their owner and burn no fuel.
        private static bool OwnerBurnsFuel(ZNetView view, Fireplace fire)
        {
            // Non-owners neither burn nor refill fuel.
            if (!view.IsOwner())
            {
                return false;
            }

            if (!IsKeptLit(fire))
            {
                // Fires not listed in the configuration burn fuel as usual.
                return true;
            }

            // A kept-lit fire is refilled to its maximum on every call and reports no burning.
            view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            return false;
        }
    }
}
