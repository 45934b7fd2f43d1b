// Stand-in for the PlantEverything plug-in: its settings, kept on one static member, and the growth
// timer it adds under a healthy plant's hover text when plant timers are on.
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Advize_PlantEverything
{
    [BepInPlugin("advize.PlantEverything", "PlantEverything", "1.21.4")]
    public class PlantEverything : BaseUnityPlugin
    {
        public void Awake()
        {
            StaticMembers.config = new ModConfig(Config);
            new Harmony("advize.PlantEverything").PatchAll(typeof(PlantEverything).Assembly);
        }
    }

    internal sealed class ModConfig
    {
        internal ConfigEntry<bool> enablePlantTimers;

        internal ModConfig(ConfigFile config)
        {
            enablePlantTimers = config.Bind("UI", "EnablePlantTimers", false, "Show the time left to grow under a plant's hover text.");
        }
    }

    internal static class StaticMembers
    {
        internal static ModConfig config;
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    internal static class HoverTextPatches
    {
        private static readonly Func<Plant, double> Elapsed = AccessTools.MethodDelegate<Func<Plant, double>>(AccessTools.Method(typeof(Plant), "TimeSincePlanted"));

        private static void Postfix(Plant __instance, ref string __result)
        {
            if (!StaticMembers.config.enablePlantTimers.Value || __instance.GetStatus() != Plant.Status.Healthy)
            {
                return;
            }
            double elapsed = Elapsed(__instance);
            double duration = __instance.GetGrowTime();
            __result += "\n" + FormatTime(elapsed / duration, duration - elapsed);
        }

        /// <summary>Shows how far the plant has grown and how long is left, as "45% (0:55)".</summary>
        internal static string FormatTime(double percentage, double remaining)
        {
            TimeSpan left = TimeSpan.FromSeconds(Math.Max(0.0, remaining));
            return Math.Floor(Math.Clamp(percentage, 0.0, 1.0) * 100.0) + "% (" + (int)left.TotalMinutes + ":" + left.Seconds.ToString("00") + ")";
        }
    }
}
