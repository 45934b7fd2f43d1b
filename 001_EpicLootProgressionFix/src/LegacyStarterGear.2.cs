/*
 * Redirects item prefab hashes built as None_<rarity>_Unidentified to the matching
 * Meadows_<rarity>_Unidentified hash. Lookups by hash in ObjectDB and ZNetScene have their
 * argument rewritten before they run, and ZDOs loaded from saves have their stored prefab hash
 * rewritten after loading.
 */
using System.Collections.Generic;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // --- Resolve legacy Unidentified item prefabs to their Meadows counterparts. ---
    internal static class LegacyStarterGear
    {
        // Maps each rarity's None-biome Unidentified prefab hash to the Meadows one.
        // Unlisted hashes resolve natively.
        private static readonly Dictionary<int, int> MeadowsPrefabs = new Dictionary<int, int>();

        /// <summary>
        /// Adds one pair per ItemRarity value using the game's stable string hash, the same hash
        /// used for prefab lookups.
        /// </summary>
        internal static void Initialize(Harmony harmony)
        {
            foreach (ItemRarity rarity in System.Enum.GetValues(typeof(ItemRarity)))
                MeadowsPrefabs.Add(
                    string.Format("None_{0}_Unidentified", rarity).GetStableHashCode(),
                    string.Format("Meadows_{0}_Unidentified", rarity).GetStableHashCode());
            // One prefix rewrites the first argument of both lookup methods, since each takes the
            // prefab hash first.
            HarmonyMethod prefab = new HarmonyMethod(typeof(LegacyStarterGear), nameof(ResolvePrefab));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.TryGetItemPrefab),
                new[] { typeof(int), typeof(GameObject).MakeByRefType() }), prefab);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.GetPrefab),
                new[] { typeof(int) }), prefab);
            // Runs after ZDO.Load, so the rewritten hash replaces the one read from the save.
            harmony.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.Load)), postfix:
                new HarmonyMethod(typeof(LegacyStarterGear), nameof(LoadWorldItem)));
        }

        /// <summary>
        /// __0 is the lookup's first argument, passed by reference so the original method sees the
        /// Meadows hash.
        /// </summary>
        private static void ResolvePrefab(ref int __0)
        {
            int replacement;
            if (MeadowsPrefabs.TryGetValue(__0, out replacement)) __0 = replacement;
        }

        /// <summary>
        /// Unmapped hashes leave m_prefab as loaded.
        /// </summary>
        private static void LoadWorldItem(ref int ___m_prefab)
        {
            int replacement;
            if (MeadowsPrefabs.TryGetValue(___m_prefab, out replacement)) ___m_prefab = replacement;
        }
    }
}
