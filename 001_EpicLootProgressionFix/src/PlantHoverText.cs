/*
 * Adds a growth timer line to a healthy plant's hover text, using the time formatter of Better UI
 * or PlantEverything when that mod is installed and its timer setting is on. Initialize finds each
 * mod's setting and formatter by reflection once. Postfix runs after both mods' own hover patches,
 * keeps only the first line of their text and appends one timer line. When both settings are on,
 * Better UI's formatting wins.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Replaces everything after the first line of a healthy plant's hover
    /// text with its growth time, formatted by Better UI or PlantEverything
    /// when the respective timer setting is on.
    /// </summary>
    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    internal static class PlantHoverText
    {
        /// <summary>
        /// Delegates bound once to Plant's elapsed-time and grow-time methods, so no reflection
        /// runs per hover.
        /// </summary>
        private static readonly Func<Plant, double> Elapsed = AccessTools.MethodDelegate<
            Func<Plant, double>>(AccessTools.Method(typeof(Plant), nameof(Plant.TimeSincePlanted)));
        private static readonly Func<Plant, float> Duration = AccessTools.MethodDelegate<
            Func<Plant, float>>(AccessTools.Method(typeof(Plant), nameof(Plant.GetGrowTime)));
        /// <summary>
        /// Read through BoxedValue and compared as text, so the setting's own type never has to be
        /// referenced.
        /// </summary>
        private static ConfigEntryBase betterTimer;
        private static ConfigEntry<bool> plantTimer;
        private static Func<double, string> betterTime;
        private static Func<double, double, string> plantTime;

        internal static void Initialize()
        {
            if (PluginIds.TryGet("MK_BetterUI", out PluginInfo betterUI))
            {
                // Passing true makes GetType throw when the type is missing, so a renamed type
                // fails during Initialize rather than at hover time.
                Type main = ((BaseUnityPlugin)betterUI.Instance).GetType().Assembly.GetType("BetterUI.Main", true);
                betterTimer = (ConfigEntryBase)(AccessTools.Field(main, "timeLeftHoverTextPlant") ??
                    throw new MissingFieldException("BetterUI's plant timer setting moved."))
                    .GetValue(null);
                Type helpers = ((BaseUnityPlugin)betterUI.Instance).GetType().Assembly.GetType(
                    "BetterUI.Patches.Helpers", true);
                betterTime = AccessTools.MethodDelegate<Func<double, string>>(AccessTools.Method(helpers,
                    "TimeString", new[] { typeof(double) }));
            }

            if (!PluginIds.TryGet("advize.PlantEverything", out PluginInfo plantEverything)) return;
            Type patches = ((BaseUnityPlugin)plantEverything.Instance).GetType().Assembly.GetType(
                "Advize_PlantEverything.StaticMembers", true);
            // PlantEverything keeps its settings on an object stored in a static field, so the
            // timer entry is read from that object.
            object config = (AccessTools.Field(patches, "config") ??
                throw new MissingFieldException("PlantEverything's configuration moved.")).GetValue(null);
            plantTimer = (ConfigEntry<bool>)(AccessTools.Field(config.GetType(), "enablePlantTimers") ??
                throw new MissingFieldException("PlantEverything's plant timer setting moved.")).GetValue(config);
            plantTime = AccessTools.MethodDelegate<Func<double, double, string>>(
                AccessTools.Method(((BaseUnityPlugin)plantEverything.Instance).GetType().Assembly.GetType(
                    "Advize_PlantEverything.HoverTextPatches", true), "FormatTime"));
        }

        [HarmonyAfter("MK_BetterUI", "advize.PlantEverything")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Plant __instance, ref string __result)
        {
            // Plants in any other status keep their hover text unchanged.
            if (__instance.GetStatus() != Plant.Status.Healthy) return;
            // Without Better UI, or with its setting at Disabled, PlantEverything's setting
            // decides; any other value selects Better UI's formatting.
            string timer = betterTimer?.BoxedValue.ToString() ?? "Disabled";
            bool better = timer != "Disabled";
            if (!better && (plantTimer == null || !plantTimer.Value)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            double elapsed = Elapsed(__instance);
            double total = Duration(__instance);
            double remaining = total - elapsed;
            // Example: grow time 3000, elapsed 750. PercentageDone shows about 25 %, Better UI's
            // other modes format 2250, and PlantEverything receives 0.25 and 2250. At or past the
            // grow time the line reads "Waiting for growth."
            string line = remaining <= 0 ?
                "Waiting for growth."
                : !better ? plantTime(elapsed / total, remaining)
                : timer == "PercentageDone" ? Mathf.Clamp01((float)(elapsed / total)).ToString("P0")
                : betterTime(remaining);

            // Text without a line break is kept whole as the first line, and the timer goes below
            // it.
            int break_position = __result.IndexOf('\n');
            __result = (break_position < 0 ? __result : __result.Substring(0, break_position)) + "\n" + line;
        }
    }
}
