/*
 * Redirects the stable hashes of None_{rarity}_Unidentified items to their
 * Meadows_{rarity}_Unidentified counterparts for every ItemRarity, so old saved loot resolves to
 * current prefabs. One prefix rewrites the hash argument of ObjectDB.TryGetItemPrefab and
 * ZNetScene.GetPrefab, and a ZDO.Load postfix rewrites the stored prefab of each loaded object.
 */
using System;
using System.Collections.Generic;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class LegacyStarterGear
{
  private static readonly Dictionary<int, int> MeadowsPrefabs = new();
  private static int[] legacy = Array.Empty<int>();
  private static int[] meadows = Array.Empty<int>();

  internal static void Initialize(IntegrationPatches harmony)
  {
    foreach (var rarity in (ItemRarity[])Enum.GetValues(typeof(ItemRarity)))
      MeadowsPrefabs.Add(
        StringExtensionMethods.GetStableHashCode($"None_{rarity}_Unidentified"),
        StringExtensionMethods.GetStableHashCode($"Meadows_{rarity}_Unidentified"));
    legacy = new int[MeadowsPrefabs.Count];
    meadows = new int[MeadowsPrefabs.Count];
    // Keys and Values enumerate in the same order, so legacy[i] pairs with meadows[i]; the arrays
    // give ResolvePrefab a plain loop.
    MeadowsPrefabs.Keys.CopyTo(legacy, 0);
    MeadowsPrefabs.Values.CopyTo(meadows, 0);

    var resolvePrefab = new HarmonyMethod(typeof(LegacyStarterGear), nameof(ResolvePrefab));
    harmony.Patch(AccessTools.Method(typeof(ObjectDB), "TryGetItemPrefab", new[] { typeof(int), typeof(GameObject).MakeByRefType() }), resolvePrefab);
    harmony.Patch(AccessTools.Method(typeof(ZNetScene), "GetPrefab", new[] { typeof(int) }), resolvePrefab);
    harmony.Patch(AccessTools.Method(typeof(ZDO), "Load"), postfix: new HarmonyMethod(typeof(LegacyStarterGear), nameof(LoadWorldItem)));
  }

  private static void ResolvePrefab(ref int __0)
  {
    for (int index = 0; index < legacy.Length; index++)
      if (__0 == legacy[index]) { __0 = meadows[index]; return; }
  }

  private static void LoadWorldItem(ref int ___m_prefab)
  {
    if (MeadowsPrefabs.TryGetValue(___m_prefab, out var meadows))
      ___m_prefab = meadows;
  }
}
