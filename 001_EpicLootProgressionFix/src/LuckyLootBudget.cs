/*
 * Caps the extra units that LuckyLoot's MultiplyDropList adds on one death. The prefix stores the
 * multiplier and resets a running total. The transpiler then sends the Mathf.Min(int,int) call in
 * that method to Limit. Limit always keeps an entry's unmultiplied share, and the surplus draws on
 * one shared per-death budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(LuckyLoot), nameof(LuckyLoot.MultiplyDropList))]
internal static class LuckyLootBudget
{
    private static readonly MethodInfo Minimum =
        AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), [typeof(int), typeof(int)]);

    private static readonly Func<int> Budget = AccessTools.MethodDelegate<Func<int>>(
        AccessTools.Method(typeof(LuckyLoot), "GetMaxAddedUnitsPerDeath"));

    private static int factor = 1;
    private static int added;

    private static void Prefix(int multiplier)
    {
        // Clamping to 1 stops Limit from dividing by zero or by a negative multiplier.
        factor = Math.Max(1, multiplier);
        added = 0;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, instruction => instruction.Calls(Minimum),
            AccessTools.Method(typeof(LuckyLootBudget), nameof(Limit)), 1,
            "LuckyLoot.MultiplyDropList no longer limits each entry once");

    /// <summary>
    /// Example: multiplier 3, 9 units, entry limit 7, budget 4, nothing added yet. Then safe is 7
    /// and original is 3, and the surplus of 4 fits the budget, so it returns 7 and added becomes
    /// 4. A later entry can then keep only its unmultiplied share.
    /// </summary>
    private static int Limit(int multiplied, int entryLimit)
    {
        int safe = Mathf.Min(multiplied, entryLimit);
        int original = multiplied / factor;
        if (safe <= original) return safe;
        int byLegacyRules = Mathf.Min(safe - original, Mathf.Max(0, Budget() - added));
        added += byLegacyRules;
        return original + byLegacyRules;
    }
}
