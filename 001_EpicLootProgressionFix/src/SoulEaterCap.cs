/*
 * Caps the StarLevelSystem SoulEater damage bonus at a configured amount above a character's base
 * damage. Initialize reads the mod's ZDO key strings and its update method by reflection. It then
 * installs a prefix that trims the amount passed to that update and a postfix that scales
 * already-raised damage factors back down to the cap.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class SoulEaterCap
{
    private static string damageMultiplierKey;
    private static string soulsKey;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed) return;
        Type data = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects");
        damageMultiplierKey = AccessTools.Field(data, "SLS_DAMAGE_MODIFIER")?.GetValue(null) as string;
        soulsKey = AccessTools.Field(data, "SLS_SOULEATER")?.GetValue(null) as string;
        var update = AccessTools.Method(StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Damage.DamageModifications"),
            "ForceUpdateDamageMod");
        // Any missing member aborts before patching, so neither patch can run with null keys.
        if (damageMultiplierKey == null || soulsKey == null || update == null)
            throw new InvalidOperationException("StarLevelSystem SoulEater changed.");
        harmony.Patch(update, prefix: new HarmonyMethod(typeof(SoulEaterCap), nameof(StopAtCap)));
        harmony.Patch(StarLevelSystem.DetermineDamageFactor, postfix: new HarmonyMethod(typeof(SoulEaterCap), nameof(HoldToCap)));
    }

    private static void StopAtCap(Character __0, ref float __1)
    {
        var zdo = ZdoOf(__0);
        // Limits the second argument to the room left under the cap, never below zero: with cap
        // 1.5 and stored factor 1.3, a requested 0.4 becomes 0.2.
        if (zdo != null) __1 = Mathf.Max(0f, Mathf.Min(__1, CapOf(__0) - zdo.GetFloat(damageMultiplierKey, 1f)));
    }

    private static void HoldToCap(Character __0, ref float __result)
    {
        var zdo = ZdoOf(__0);
        // Only characters with a positive soul count are rescaled.
        if (zdo == null || zdo.GetInt(soulsKey, 0) <= 0) return;
        float factor = zdo.GetFloat(damageMultiplierKey, 1f), cap = CapOf(__0);
        // Example: stored factor 2 and cap 1.5 multiply the result by 0.75.
        if (factor > cap) __result *= cap / factor;
    }

    private static float CapOf(Character character)
    {
        var data = StarLevelSystem.CacheEntryOf(character);
        var baseValues = data == null ? null : StarLevelSystem.BaseValuesOf(data);
        // Uses base damage from the cached base values, or 1 when there is no entry or key, plus
        // the configured cap.
        return (baseValues != null && baseValues.Contains(StarLevelSystem.BaseDamage) ? (float)baseValues[StarLevelSystem.BaseDamage] : 1f)
            + Plugin.SoulEaterDamageCap.Value;
    }

    private static ZDO ZdoOf(Character character)
    {
        var view = character == null ? null : GameFields.CharacterView(character);
        return view == null ? null : view.GetZDO();
    }
}
