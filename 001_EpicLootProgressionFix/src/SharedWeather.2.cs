/*
 * Replaces the ordinary weather choices of four biomes with a shared five-entry table, while
 * keeping Ashlands and Deep North override entries. Initialize must run once with the Harmony
 * instance to install the postfix on the environment manager's available-environments method.
 * Tables are built lazily per biome and cached in Choices. The cache is dropped when the manager
 * instance changes or the Clear weight setting changes. Black Forest and Plains get a Clear entry
 * relit with their own biome lighting.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Meadows, Black Forest, Plains and Ocean share one fixed weather table.
internal static class SharedWeather
{
    private static readonly System.Func<EnvMan, string, EnvSetup> GetEnvironment =
        AccessTools.MethodDelegate<System.Func<EnvMan, string, EnvSetup>>(
            AccessTools.Method(typeof(EnvMan), "GetEnv", new[] { typeof(string) }));
    /// <summary>
    /// Cached setups come from one manager, so a new manager instance clears the cache before
    /// reuse.
    /// </summary>
    private static EnvMan owner;
    private static readonly Dictionary<Heightmap.Biome, List<EnvEntry>> Choices =
        new Dictionary<Heightmap.Biome, List<EnvEntry>>();

    internal static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(EnvMan), "GetAvailableEnvironments"),
            postfix: new HarmonyMethod(typeof(SharedWeather), nameof(ShareConditions)));
        // The Clear weight is baked into the cached entries, so a change drops them and they are
        // rebuilt on the next call.
        Plugin.ClearWeatherWeight.SettingChanged += (_, _) => Choices.Clear();
    }

    private static void ShareConditions(EnvMan __instance, BiomeSector __0, List<EnvEntry> __result)
    {
        if (__result is null || (__0.Biome != Heightmap.Biome.Meadows &&
            __0.Biome != Heightmap.Biome.BlackForest && __0.Biome != Heightmap.Biome.Plains &&
            __0.Biome != Heightmap.Biome.Ocean))
        {
            return;
        }
        if (!ReferenceEquals(owner, __instance))
        {
            owner = __instance;
            Choices.Clear();
        }

        if (!Choices.TryGetValue(__0.Biome, out List<EnvEntry> shared))
        {
            Choices[__0.Biome] = shared = BuildChoices(__instance, __0.Biome);
        }

        // Every non-override entry is dropped and the shared table goes to the front. An Ocean
        // list [Clear, Rain, X], where X is an Ashlands override, becomes [Rain, LightRain, Misty,
        // Clear, ThunderStorm, X].
        __result.RemoveAll(entry => !entry.m_ashlandsOverride && !entry.m_deepnorthOverride);
        __result.InsertRange(0, shared);
    }

    private static List<EnvEntry> BuildChoices(EnvMan environment, Heightmap.Biome biome)
    {
        List<EnvEntry> shared = new List<EnvEntry>(5);
        // Weights are relative: Misty is twice as likely as Rain. With a Clear weight of 3, the
        // five weights total 8.
        foreach ((string name, float weight) in new[] { ("Rain", 1f), ("LightRain", 1f), ("Misty", 2f),
            ("Clear", Plugin.ClearWeatherWeight.Value), ("ThunderStorm", 1f) })
        {
            // A missing named setup throws instead of leaving a gap in the table.
            EnvSetup setup = GetEnvironment(environment, name) ?? throw new System.InvalidOperationException(
                $"Missing shared weather: {name}");
            if (name == "Clear" && (biome == Heightmap.Biome.BlackForest ||
                biome == Heightmap.Biome.Plains))
            {
                // Black Forest borrows lighting from "DeepForest Mist" and Plains from "Heath
                // clear".
                setup = FairWeather(setup, GetEnvironment(environment,
                    biome == Heightmap.Biome.BlackForest ? "DeepForest Mist" : "Heath clear"));
            }
            shared.Add(new EnvEntry { m_environment = setup.m_name, m_env = setup, m_weight = weight });
        }
        return shared;
    }

    private static EnvSetup FairWeather(EnvSetup clear, EnvSetup lighting)
    {
        if (lighting is null)
        {
            throw new System.InvalidOperationException("Missing biome fair-weather lighting.");
        }
        // Cloned so the shared Clear setup used by Meadows and Ocean stays unchanged. Only the
        // name, colours, light intensities, sun angle, fog and ambient occlusion are taken from
        // the lighting setup, and everything else stays Clear's.
        EnvSetup result = clear.Clone();
        result.m_name = lighting.m_name;
        result.m_ambColorDay = lighting.m_ambColorDay;
        result.m_ambColorNight = lighting.m_ambColorNight;
        result.m_sunColorMorning = lighting.m_sunColorMorning;
        result.m_sunColorDay = lighting.m_sunColorDay;
        result.m_sunColorEvening = lighting.m_sunColorEvening;
        result.m_sunColorNight = lighting.m_sunColorNight;
        result.m_lightIntensityDay = lighting.m_lightIntensityDay;
        result.m_lightIntensityNight = lighting.m_lightIntensityNight;
        result.m_sunAngle = lighting.m_sunAngle;
        result.m_fogColorMorning = lighting.m_fogColorMorning;
        result.m_fogColorDay = lighting.m_fogColorDay;
        result.m_fogColorEvening = lighting.m_fogColorEvening;
        result.m_fogColorNight = lighting.m_fogColorNight;
        result.m_fogColorSunMorning = lighting.m_fogColorSunMorning;
        result.m_fogColorSunDay = lighting.m_fogColorSunDay;
        result.m_fogColorSunEvening = lighting.m_fogColorSunEvening;
        result.m_fogColorSunNight = lighting.m_fogColorSunNight;
        result.m_ambientOcclusionColor = lighting.m_ambientOcclusionColor;
        result.m_aoIntensityMorning = lighting.m_aoIntensityMorning;
        result.m_aoIntensityDay = lighting.m_aoIntensityDay;
        result.m_aoIntensityEvening = lighting.m_aoIntensityEvening;
        result.m_aoIntensityNight = lighting.m_aoIntensityNight;
        return result;
    }
}
