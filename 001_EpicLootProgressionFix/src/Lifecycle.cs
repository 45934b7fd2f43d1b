/*
 * Patches Valheim's Plant so growth checks run on the first update and when the time equals the
 * next check time, and rewrites the hover text of healthy plants to show a growth timer. The
 * transpiler edits one comparison in SUpdate, and the Start postfix zeroes the next-check time, so
 * the first check is not delayed. Initialize must run before hover text is shown to pick up
 * BetterUI and PlantEverything timer settings through reflection. Without them, the hover postfix
 * leaves the text unchanged.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Plant), nameof(Plant.SUpdate))]
    internal static class PlantGrowthChecks
    {
        /// <summary>
        /// Accepts only an ldarg.1, ldarg.0, m_updateTime load and unsigned-or-unordered
        /// less-or-equal branch sequence. Any other shape throws, so the patch fails instead of
        /// changing the wrong instruction.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var nextCheck = AccessTools.Field(typeof(Plant), "m_updateTime");
            var nextCheckLoad = code.FindIndex(x => x.LoadsField(nextCheck));
            // A second load of the field anywhere in the method also counts as a changed layout.
            if (nextCheckLoad < 2 ||
                code.FindLastIndex(x => x.LoadsField(nextCheck)) is var otherLoad && otherLoad != nextCheckLoad ||
                nextCheckLoad + 1 >= code.Count ||
                !code[nextCheckLoad - 2].IsLdarg(1) ||
                !code[nextCheckLoad - 1].IsLdarg(0) ||
                code[nextCheckLoad + 1].opcode != OpCodes.Ble_Un && code[nextCheckLoad + 1].opcode != OpCodes.Ble_Un_S)
            {
                throw new InvalidOperationException("Valheim's plant growth checks changed; expected one check time comparison.");
            }

            // Switching ble.un to blt.un means the skip branch is no longer taken on equality. For
            // example, a time of 5 with a check time of 5 now falls through to the growth check.
            code[nextCheckLoad + 1].opcode = code[nextCheckLoad + 1].opcode == OpCodes.Ble_Un ? OpCodes.Blt_Un : OpCodes.Blt_Un_S;
            return code;
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.Start))]
    internal static class FirstPlantGrowthCheck
    {
        private static readonly AccessTools.FieldRef<Plant, float> NextCheck =
            AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

        private static void Postfix(Plant __instance)
        {
            // Zero makes the very first SUpdate pass the comparison above.
            NextCheck(__instance) = 0f;
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    internal static class PlantHoverText
    {
        private static readonly Func<Plant, double> Elapsed =
            AccessTools.MethodDelegate<Func<Plant, double>>(
                AccessTools.Method(typeof(Plant), "TimeSincePlanted"));

        private static readonly Func<Plant, float> Duration =
            AccessTools.MethodDelegate<Func<Plant, float>>(
                AccessTools.Method(typeof(Plant), nameof(Plant.GetGrowTime)));

        /// <summary>
        /// Null unless the matching plugin was found by Initialize. A null value disables that
        /// plugin's timer path.
        /// </summary>
        private static ConfigEntryBase betterTimer;
        private static ConfigEntry<bool> plantTimer;
        private static Func<double, string> betterTime;
        private static Func<double, double, string> plantTime;

        internal static void Initialize()
        {
            if (PluginIds.TryGet("MK_BetterUI", out var plugin))
            {
                var assembly = plugin.Instance.GetType().Assembly;
                // Missing types throw from GetType(..., true), and missing fields throw here, so a
                // moved setting fails loudly.
                betterTimer = (ConfigEntryBase)(AccessTools.Field(assembly.GetType("BetterUI.Main", true), "timeLeftHoverTextPlant") ??
                    throw new MissingFieldException("BetterUI's plant timer setting moved.")).GetValue(null);
                betterTime = AccessTools.MethodDelegate<Func<double, string>>(
                    AccessTools.Method(assembly.GetType("BetterUI.Patches.Helpers", true), "TimeString", new[] { typeof(double) }));
            }

            if (PluginIds.TryGet("advize.PlantEverything", out plugin))
            {
                var assembly = plugin.Instance.GetType().Assembly;
                var configuration = (AccessTools.Field(assembly.GetType("Advize_PlantEverything.StaticMembers", true), "config") ??
                    throw new MissingFieldException("PlantEverything's configuration moved.")).GetValue(null);
                plantTimer = (ConfigEntry<bool>)(AccessTools.Field(configuration.GetType(), "enablePlantTimers") ??
                    throw new MissingFieldException("PlantEverything's plant timer setting moved.")).GetValue(configuration);
                plantTime = AccessTools.MethodDelegate<Func<double, double, string>>(
                    AccessTools.Method(assembly.GetType("Advize_PlantEverything.HoverTextPatches", true), "FormatTime"));
            }
        }

        /// <summary>
        /// Runs after both plugins' own postfixes, so it overwrites whatever timer lines they
        /// appended.
        /// </summary>
        [HarmonyAfter("MK_BetterUI", "advize.PlantEverything")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Plant __instance, ref string __result)
        {
            if (__instance.GetStatus() != Plant.Status.Healthy)
            {
                return;
            }

            // BetterUI takes precedence over PlantEverything whenever its mode is anything but
            // "Disabled".
            var betterMode = betterTimer?.BoxedValue.ToString() ?? "Disabled";
            var replacement = betterMode != "Disabled";
            if (!replacement && plantTimer?.Value != true)
            {
                return;
            }

            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return;
            }

            var elapsed = Elapsed(__instance);
            var duration = Duration(__instance);
            var remaining = duration - elapsed;
            // With 300 elapsed of 1200, remaining is 900. PercentageDone mode then shows 0.25
            // formatted as a whole percent.
            var timer = remaining <= 0.0
                ? "Waiting for growth."
                : !replacement
                    ? plantTime(elapsed / duration, remaining)
                    : betterMode == "PercentageDone"
                        ? Mathf.Clamp01((float)(elapsed / duration)).ToString("P0")
                        : betterTime(remaining);

            // Keeps only the first line of the existing text and replaces every later line with
            // the single timer line.
            var lineEnd = __result.IndexOf('\n');
            __result = (lineEnd >= 0 ? __result.Substring(0, lineEnd) : __result) + "\n" + timer;
        }
    }

}
