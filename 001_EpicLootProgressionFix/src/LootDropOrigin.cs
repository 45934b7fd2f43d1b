/*
 * Tracks, for each loot drop EpicLoot resolves, the lowest item-set tier met while resolving it,
 * and uses that tier to pick an unidentified item from the biome the tier names. Around
 * ResolveLootDrop, the prefix seeds the thread-static Current from the drop being resolved. Each
 * tier-named set lookup inside the resolver lowers Current through FindSet. The postfix stores the
 * result against the returned drop, and the finalizer restores the outer value. In crafting mode,
 * TrySpawnUnidentified reads the stored tier through TryGetBiome and spawns an unidentified prefab
 * for that biome and a rolled rarity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using EpicLoot;
using EpicLoot.Biomes;

namespace EpicLootProgressionFix
{
    // Remembers, per resolved drop, the lowest tier named by the item sets
    // that were looked up while resolving it.
    internal static class OriginTiers
    {
        /// <summary>
        /// Reference wrapper for the nullable tier, because ConditionalWeakTable values must be
        /// reference types; a null Value means no tier-named set was seen.
        /// </summary>
        private sealed class Tier { internal int? Value; }

        /// <summary>
        /// Keyed weakly and by reference on the drop object, so entries disappear with their drops
        /// and two separate drop objects keep separate tiers.
        /// </summary>
        private static readonly ConditionalWeakTable<LootDrop, Tier> Sources =
            new ConditionalWeakTable<LootDrop, Tier>();

        /// <summary>
        /// Matches names like Tier3Weapons, with group 1 holding the tier number; names with any
        /// other prefix or suffix never lower the tier.
        /// </summary>
        private static readonly Regex TierName =
            new Regex(@"^Tier(\d+)(Everything|Weapons|Armor|Shields|Tools|Trinkets)$");

        /// <summary>
        /// Per-thread running minimum for the resolve in progress; it stays null until a tier-named
        /// set is found or a tier is inherited from the drop being resolved.
        /// </summary>
        [ThreadStatic] internal static int? Current;

        /// <summary>
        /// Returns null both for drops never recorded and for drops recorded without a tier.
        /// </summary>
        internal static int? Get(LootDrop drop)
        {
            if (drop != null && Sources.TryGetValue(drop, out Tier tier))
                return tier.Value;
            return null;
        }

        /// <summary>
        /// Overwrites any earlier record for the same drop with the current minimum, null included.
        /// </summary>
        internal static void Remember(LootDrop drop)
        {
            if (drop != null)
                Sources.GetValue(drop, _ => new Tier()).Value = Current;
        }

        /// <summary>
        /// Takes the same arguments as the dictionary's TryGetValue, with the dictionary first, so
        /// the resolver's lookup call can be swapped for this one without changing what it returns.
        /// </summary>
        internal static bool FindSet(Dictionary<string, LootItemSet> sets,
            string name, out LootItemSet set)
        {
            bool found = sets.TryGetValue(name, out set);
            Match match = TierName.Match(name);
            // Only lookups that succeed count, so a tier-named set that is absent from the
            // dictionary leaves Current unchanged.
            if (found && match.Success)
            {
                int tier = int.Parse(match.Groups[1].Value);
                // Keeps the minimum; e.g. Current 4 followed by a found Tier2Armor gives 2, and a
                // later Tier5Tools leaves it at 2.
                Current = Current.HasValue ? Math.Min(Current.Value, tier) : tier;
            }
            return found;
        }

        /// <summary>
        /// Chooses the biome whose unidentified item stands in for the drop: the earliest biome
        /// among the item's required bosses, moved earlier to the tier's biome when that comes
        /// first in BiomesInOrder. Returns false when the item has no gate details, lists no
        /// bosses, or its tier falls outside 0 to 8.
        /// </summary>
        internal static bool TryGetBiome(LootDrop drop, out Heightmap.Biome biome)
        {
            // Set first so the out value is assigned on every false return.
            biome = Heightmap.Biome.Meadows;
            if (!EpicLoot.GatedItemType.GatedItemTypeHelper.AllItemsWithDetails
                .TryGetValue(drop.Item, out EpicLoot.GatedItemType.GatedItemDetails details)
                || details.RequiredBosses.Count == 0)
            {
                return false;
            }

            var order = EpicLoot.GatedItemType.GatedItemTypeHelper.BiomesInOrder;
            // Each boss key maps to its first biome; ordering by position in BiomesInOrder and
            // taking the first gives the earliest of them.
            biome = details.RequiredBosses
                .Select(BiomeDataManager.GetFirstBiomeForBossKey)
                .OrderBy(order.IndexOf)
                .First();

            int? limit = Get(drop);
            if (limit.HasValue)
            {
                // Indexed by tier number, with 0 and 1 both giving Meadows; e.g. Tier3 gives Swamp
                // and Tier8 gives DeepNorth.
                Heightmap.Biome[] tiers =
                {
                    Heightmap.Biome.Meadows, Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
                    Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
                    Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
                };
                if (limit.Value < 0 || limit.Value >= tiers.Length)
                    return false;

                Heightmap.Biome named = tiers[limit.Value];
                // The tier can only move the biome earlier; e.g. bosses giving Mountain with a
                // recorded Tier3 give Swamp, while a tier naming a later biome leaves it
                // unchanged.
                if (order.IndexOf(named) < order.IndexOf(biome))
                    biome = named;
            }
            // A None result is treated as Meadows.
            if (biome == Heightmap.Biome.None)
                biome = Heightmap.Biome.Meadows;

            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(LootRoller), nameof(LootRoller.ResolveLootDrop))]
    internal static class RecordOrigin
    {
        /// <summary>
        /// Saves the caller's running tier in __state and seeds Current from the tier recorded for
        /// the input drop, so resolving a drop that already carries a tier starts from that tier.
        /// </summary>
        private static void Prefix(LootDrop lootDrop, out int? __state)
        {
            __state = OriginTiers.Current;
            OriginTiers.Current = OriginTiers.Get(lootDrop);
        }

        /// <summary>
        /// Runs only when the resolver returns normally, and stores the final minimum on the
        /// returned drop.
        /// </summary>
        private static void Postfix(LootDrop __result)
        {
            OriginTiers.Remember(__result);
        }

        /// <summary>
        /// Finalizers run even when the resolver throws, so a nested or failed resolve never leaves
        /// its tier in the outer one.
        /// </summary>
        private static void Finalizer(int? __state)
        {
            OriginTiers.Current = __state;
        }

        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            // Replaces the resolver's item-set TryGetValue call with FindSet, so each set lookup
            // also updates Current.
            return Transpilers.CallInstead(
                instructions,
                x => x.Calls(HarmonyLib.AccessTools.Method(
                    typeof(System.Collections.Generic.Dictionary<string, LootItemSet>),
                    "TryGetValue")),
                HarmonyLib.AccessTools.Method(typeof(OriginTiers), nameof(OriginTiers.FindSet)), 1,
                "EpicLoot loot resolver changed; expected one item-set lookup.");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(LootRoller), nameof(LootRoller.TrySpawnUnidentified))]
    internal static class UnidentifiedTier
    {
        /// <summary>
        /// Bound to ItemDrop's non-public parameterless Save, which is called after the magic item
        /// data is written.
        /// </summary>
        private static readonly System.Action<ItemDrop> Save = HarmonyLib.AccessTools
            .MethodDelegate<System.Action<ItemDrop>>(HarmonyLib.AccessTools.Method(
                typeof(ItemDrop), "Save", System.Type.EmptyTypes));

        /// <summary>
        /// In crafting mode this always returns false, replacing the original, and __result tells
        /// the caller whether an unidentified item was spawned.
        /// </summary>
        private static bool Prefix(LootDrop lootDrop, ref UnityEngine.Vector3 dropPoint,
            float luckFactor, bool initializeObject, System.Collections.Generic.List<UnityEngine.GameObject> results,
            ref bool __result)
        {
            // Outside crafting mode the original method runs unchanged.
            if (!Eligibility.CraftingMode) return true;
            // Set before any early exit, so each skipped path reports that nothing was spawned.
            __result = false;
            if (!OriginTiers.TryGetBiome(lootDrop, out Heightmap.Biome biome))
            {
                EpicLoot.EpicLoot.LogWarning("No equipment tier for " + lootDrop.Item
                    + "; using normal item resolution.");
                return false;
            }

            ItemRarity rarity = LootRoller.RollItemRarity(lootDrop, luckFactor);
            // The prefab name joins the biome's name from BiomeDataManager, the rolled rarity and
            // the Unidentified suffix.
            string key = $"{BiomeDataManager.GetName(biome)}_{rarity}_Unidentified";
            UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(key);
            if (prefab == null)
            {
                EpicLoot.EpicLoot.LogWarning("Missing " + key + "; using normal item resolution.");
                return false;
            }

            UnityEngine.GameObject spawned = LootRoller.SpawnLootForDrop(prefab, dropPoint,
                initializeObject);
            ItemDrop component = spawned.GetComponent<ItemDrop>();
            // Marks the spawned item as an unidentified magic item of the rolled rarity, then
            // saves the drop so that data is kept.
            component.m_itemData.SaveMagicItem(new MagicItem { Rarity = rarity, IsUnidentified = true });
            Save(component);
            results.Add(spawned);
            __result = true;
            return false;
        }
    }
}
