using System.Collections.Generic;
using EpicLoot;
using EpicLoot.Crafting;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Reflected members of EpicLoot's Identify screen. A signature change fails
/// when this type is first used.
/// </summary>
internal static class Identification
{
    /// <summary>
    /// A static initializer runs on first use, so a missing method throws a
    /// TypeInitializationException from the first caller.
    /// </summary>
    internal static readonly System.Func<string, IdentifyTypeConfig> Category = AccessTools.MethodDelegate<System.Func<string, IdentifyTypeConfig>>(
        AccessTools.Method(typeof(EpicLoot.CraftingV2.EnchantingUIController), "SelectLootIdentifyDetails"));

    /// <summary>
    /// The biome argument selects loot tables for that biome's identify style.
    /// </summary>
    internal static readonly System.Func<IdentifyTypeConfig, Heightmap.Biome, List<LootTable>> Tables =
        AccessTools.MethodDelegate<System.Func<IdentifyTypeConfig, Heightmap.Biome, List<LootTable>>>(
            AccessTools.Method(typeof(EpicLoot.CraftingV2.EnchantingUIController), "GetLootTablesForIdentifyStyle"));
}
