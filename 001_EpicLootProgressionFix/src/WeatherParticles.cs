/*
 * Makes a blended weather state use the particle systems of the environment it is blending toward.
 */
using HarmonyLib;
using Jotunn.Extensions;

namespace EpicLootProgressionFix;

internal static class WeatherParticles
{
    internal static void Initialize(IntegrationPatches patches)
    {
        // An interpolated environment takes its particle systems from the target environment.
        patches.Patch(
            AccessTools.Method(typeof(EnvMan), "InterpolateEnvironment",
                new[] { typeof(EnvSetup), typeof(EnvSetup), typeof(float) }),
            postfix: new HarmonyMethod(typeof(WeatherParticles), nameof(CarryParticles)));
    }

    /// <summary>
    /// __1 is the second EnvSetup argument, the target; the arrays are assigned rather than copied,
    /// so both setups share them.
    /// </summary>
    private static void CarryParticles(EnvSetup __result, EnvSetup __1)
    {
        if (__result is null || __1 is null) return;
        __result.m_psystems = __1.m_psystems;
        __result.m_psystemsOutsideOnly = __1.m_psystemsOutsideOnly;
    }
}
