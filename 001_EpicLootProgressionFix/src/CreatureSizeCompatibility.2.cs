/*
 * Patches Star Level System's MaxScaleMultiplier, when that mod is installed, so creatures lacking
 * a usable size cap get no limit. Initialize resolves the method and the CreatureSettings and
 * MaxSizeScale properties by reflection and stores the properties for the postfix. The postfix
 * sets the result to positive infinity when the cache entry, its settings, or a positive
 * MaxSizeScale is missing; otherwise the mod's value stands.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

// When Star Level System is installed, a creature without settings or without a positive maximum size scale
// gets no size limit.
internal static class CreatureSizeCompatibility
{
    /// <summary>
    /// Resolved once in Initialize and read by the postfix on every call.
    /// </summary>
    private static PropertyInfo? creatureSettings, maximumSize;

    internal static void Initialize(Harmony harmony)
    {
        if (!StarLevelSystem.Installed)
            return;
        MethodInfo? method = AccessTools.Method(StarLevelSystem.Assembly
            .GetType("StarLevelSystem.modules.Sizes.SizeModifications", true)!,
            "MaxScaleMultiplier", [StarLevelSystem.CharacterCacheEntry!]);
        creatureSettings = AccessTools.Property(StarLevelSystem.CharacterCacheEntry,
            "CreatureSettings");
        maximumSize = AccessTools.Property(creatureSettings?.PropertyType, "MaxSizeScale");
        // A missing method, a missing property or a non-float type throws instead of patching
        // blind.
        if (method?.ReturnType != typeof(float) || maximumSize?.PropertyType != typeof(float))
            throw new InvalidOperationException("StarLevelSystem's creature size limit changed.");
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(CreatureSizeCompatibility),
            nameof(PreserveGlobalSizing)));
    }

    private static void PreserveGlobalSizing(object? __0, ref float __result)
    {
        object? settings = __0 is null ? null : creatureSettings!.GetValue(__0);
        // Example: MaxSizeScale 0 gives infinity, a cap nothing exceeds; MaxSizeScale 1.5 leaves
        // the computed result untouched.
        if (settings is null || (float)maximumSize!.GetValue(settings) <= 0f)
            __result = float.PositiveInfinity;
    }
}
