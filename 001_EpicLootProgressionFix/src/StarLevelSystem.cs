/*
 * Resolves the StarLevelSystem assembly once, in the static constructor, along with the reflected
 * types, enum values and methods that other code uses to read its per-creature cache, damage
 * factor and level roll. If the plugin is absent, nothing is resolved: every member stays null and
 * Installed is false. If it is present but an expected member has changed shape, the constructor
 * throws, so the first access to this class fails with a TypeInitializationException.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class StarLevelSystem
{
    internal static readonly Assembly Assembly;
    internal static readonly Type CompositeLazyCache;
    internal static readonly Type CharacterCacheEntry;
    internal static readonly MethodInfo DetermineDamageFactor;
    internal static readonly object BaseHealth;
    internal static readonly object BaseDamage;
    internal static readonly MethodInfo LevelRoll;

    private static readonly MethodInfo getCacheEntry;
    private static readonly PropertyInfo baseValueModifiers;

    static StarLevelSystem()
    {
        if (!PluginIds.TryGet("MidnightsFX.StarLevelSystem", out PluginInfo star)) return;

        Assembly = star.Instance.GetType().Assembly;
        CompositeLazyCache = Assembly.GetType("StarLevelSystem.Data.CompositeLazyCache");
        getCacheEntry = AccessTools.Method(CompositeLazyCache, "GetCacheEntry", new[] { typeof(Character) });
        CharacterCacheEntry = getCacheEntry?.ReturnType;
        baseValueModifiers = AccessTools.Property(CharacterCacheEntry, "CreatureBaseValueModifiers");

        Type attributes = Assembly.GetType("StarLevelSystem.common.DataObjects+CreatureBaseAttribute");
        // Both enum values are held boxed as object because the enum type exists only in the
        // reflected assembly. Either is null if the enum or the name is missing, which the check
        // below rejects.
        BaseHealth = attributes is not null && Enum.IsDefined(attributes, "BaseHealth") ? Enum.Parse(attributes, "BaseHealth") : null;
        BaseDamage = attributes is not null && Enum.IsDefined(attributes, "BaseDamage") ? Enum.Parse(attributes, "BaseDamage") : null;
        DetermineDamageFactor = AccessTools.Method(Assembly.GetType("StarLevelSystem.modules.Damage.DamagePatches+ModifyDamagePerLevel"), "DetermineDamageFactor", new[] { typeof(Character) });
        if (baseValueModifiers is null || BaseHealth is null || BaseDamage is null || DetermineDamageFactor?.ReturnType != typeof(float))
            throw new InvalidOperationException("StarLevelSystem's creature cache or damage factor changed.");
        Type levels = typeof(System.Collections.Generic.SortedDictionary<int, float>);
        LevelRoll = AccessTools.Method(Assembly.GetType("StarLevelSystem.modules.LevelSystem.LevelSelection"), "DetermineLevelRollResult", new[] { typeof(float), typeof(int), levels, levels, typeof(float), typeof(float), typeof(float) });
        // Several parameters share the float type, so the name check at index 5 catches a
        // reordered signature that the type match alone would accept.
        if (LevelRoll?.ReturnType != typeof(int) || LevelRoll.GetParameters()[5].Name != "nightBonus")
            throw new InvalidOperationException("StarLevelSystem's level roll changed.");
    }

    internal static bool Installed => Assembly is not null;
    /// <summary>
    /// Callers must check Installed first, since getCacheEntry is null when the plugin is absent.
    /// </summary>
    internal static object CacheEntryOf(Character character) => getCacheEntry.Invoke(null, new object[] { character });
    internal static IDictionary BaseValuesOf(object cacheEntry) => baseValueModifiers.GetValue(cacheEntry) as IDictionary;
}
