/*
 * Replaces the value returned by CoinHoarder.GetCoinHoarderValue for a player holding at most 1000
 * coins; for a null player or a larger total, the original method runs.
 */
using System;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(CoinHoarder), nameof(CoinHoarder.GetCoinHoarderValue))]
internal static class CoinHoarderBonus
{
    private static readonly Func<Player, int> TotalCoins =
        AccessTools.MethodDelegate<Func<Player, int>>(
            AccessTools.Method(
                typeof(CoinHoarder).Assembly.GetType(
                    "EpicLoot.General.CoinPurse")!,
                "GetTotalCoins",
                new[] { typeof(Player) }));

    private static bool Prefix(Player player, float effectValue,
        ref float __result)
    {
        if (player == null)
            return true;

        float total = TotalCoins(player);
        if (total > 1000)
            return true;

        // For example, 500 coins with effectValue 10 gives 0.5 × (4 × 6.258 / 150) ≈ 0.0834.
        __result = total <= 0 || effectValue <= 0
            ? 0
            : total / 1000 *
              (Mathf.Log10(effectValue * 1000) * 6.258f / 150);
        return false;
    }
}
