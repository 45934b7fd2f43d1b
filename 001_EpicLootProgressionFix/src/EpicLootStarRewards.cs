/*
 * Caps EpicLoot's creature loot at five stars for StarLevelSystem's higher levels and pays the
 * further stars as a bonus instead: each star above five adds the configured share of magic-loot
 * rolls and of Legendary, Mythic and Ancient rarity weight. Bosses keep EpicLoot's own scaling,
 * and a share of 0 leaves the usual uncapped scaling.
 */
using System;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class EpicLootStarRewards
{
    /// <summary>
    /// Above 1 only while an ordinary creature of more than five stars is rolled.
    /// </summary>
    [ThreadStatic] private static float multiplier;
    [ThreadStatic] private static bool extraRoll;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed) return;
        Type type = typeof(EpicLootStarRewards);
        harmony.Patch(AccessTools.Method(typeof(EpicLootDropsHelper), nameof(EpicLootDropsHelper.OnCharacterDeath), [typeof(string), typeof(int), typeof(Vector3), typeof(bool)]),
            prefix: new HarmonyMethod(type, nameof(KeepFiveStars)), postfix: new HarmonyMethod(type, nameof(ExtraRolls)), finalizer: new HarmonyMethod(type, nameof(End)));
        harmony.Patch(AccessTools.Method(typeof(LootRoller), nameof(LootRoller.GetRarityWeights)), postfix: new HarmonyMethod(type, nameof(RaiseHighRarities)));
    }

    // Level 6 is five stars: level 10 with 0.1 rolls as level 6 with a multiplier of 1.4.
    private static void KeepFiveStars(ref int __1, bool __3, out float __state)
    {
        __state = multiplier;
        float increase = Plugin.EpicLootStarRewardIncrease.Value;
        if (extraRoll || __3 || increase <= 0f || __1 <= 6) return;
        multiplier = 1f + increase * (__1 - 6);
        __1 = 6;
    }

    // Whole extra rolls are made at once and the rest by chance: 1.4 adds a second roll 40% of the time.
    private static void ExtraRolls(string __0, int __1, Vector3 __2, bool __3)
    {
        if (extraRoll || multiplier <= 1f) return;
        extraRoll = true;
        try
        {
            for (float extra = multiplier - 1f; extra >= 1f || extra > 0f && UnityEngine.Random.value < extra; extra -= 1f)
                EpicLootDropsHelper.OnCharacterDeath(__0, __1, __2, __3);
        }
        finally { extraRoll = false; }
    }

    private static Exception End(Exception __exception, float __state)
    {
        multiplier = __state;
        return __exception;
    }

    private static void RaiseHighRarities(System.Collections.Generic.Dictionary<ItemRarity, float> __result)
    {
        if (multiplier <= 1f) return;
        foreach (ItemRarity rarity in new[] { ItemRarity.Legendary, ItemRarity.Mythic, ItemRarity.Ancient })
            if (__result.TryGetValue(rarity, out float weight)) __result[rarity] = weight * multiplier;
    }
}
