/*
 * Moves Bountiful Harvest's extra pick into the game's own pick request. A prefix stops Epic
 * Loot's postfix on Pickable.Interact from running. A transpiler then passes the count that
 * Interact sends with RPC_Pick through Bonus. If either target is missing, Initialize throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.CraftingV2;
using EpicLoot.Data;
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BountifulHarvestPicks
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        MethodInfo postfix = AccessTools.Method(
            AccessTools.Inner(typeof(BountifulHarvest), "Pickable_Interact_Patch"), "Postfix")
            ?? throw new InvalidOperationException("EpicLoot's Bountiful Harvest moved.");
        harmony.Patch(postfix, prefix: new(typeof(BountifulHarvestPicks), nameof(SkipEpicLoot)));
        harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.Interact)),
            transpiler: new(typeof(BountifulHarvestPicks), nameof(AddToPick)));
    }

    /// <summary>
    /// This Harmony prefix returns false, so Epic Loot's postfix body never runs.
    /// </summary>
    private static bool SkipEpicLoot() => false;
    private static IEnumerable<CodeInstruction> AddToPick(IEnumerable<CodeInstruction> instructions)
    {
        // The int boxed after the RPC_Pick string is the count the request sends. The loads
        // inserted before the box turn it into Bonus(count, this, character, repeat).
        CodeMatcher matcher = new CodeMatcher(instructions)
            .MatchStartForward(new CodeMatch(OpCodes.Ldstr, "RPC_Pick"))
            .MatchStartForward(new CodeMatch(OpCodes.Box, typeof(int)));
        return matcher.IsInvalid ? throw new InvalidOperationException("The game's pick request changed.")
            : matcher.InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BountifulHarvestPicks), nameof(Bonus))))
            .InstructionEnumeration();
    }

    internal static int Bonus(int bonus, Pickable pickable, Humanoid character, bool repeat)
    {
        Player local = Player.m_localPlayer;
        // Repeat interactions, other characters, and picked or itemless pickables keep the count
        // unchanged.
        if (repeat || local == null || character != local || pickable.GetPicked()
            || pickable.m_itemPrefab == null) return bonus;
        // The effect total is scaled by 0.01, so a total of 25 gives 0.25, and about one pick in
        // four sends one extra item.
        float chance = local.GetTotalActiveMagicEffectValue(
            MagicEffectType.BountifulHarvest, 0.01f);
        return chance > 0 && UnityEngine.Random.value < chance ? bonus + 1 : bonus;
    }
}
