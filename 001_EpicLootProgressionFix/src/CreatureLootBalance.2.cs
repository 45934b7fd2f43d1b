/*
 * Caps the rarity of loot rolled during a non-boss creature's death and gives creatures their own
 * shard stone item sets. A prefix and finalizer on EpicLoot's death handler set a thread-static
 * creature name for the length of that call only. While the name is set, the two LootRoller
 * patches act: one swaps the drop's item set and the other moves weight above the creature's
 * ceiling onto the ceiling. The ceiling table is parsed at startup and replaced as a whole when
 * the setting changes.
 */
using System;
using System.Collections.Generic;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// While a non-boss creature dies, shard stone drops come from creature-specific item sets and the rarity
// weights are capped at the configured ceiling for that creature.
internal static class CreatureLootBalance
{
    /// <summary>
    /// Null outside a non-boss death; nested deaths save and restore the outer value through
    /// Harmony's __state.
    /// </summary>
    [ThreadStatic] private static string? creatureName;
    /// <summary>
    /// Assigned once in Initialize and afterwards only swapped for a fully parsed table, so readers
    /// never see a half-built one.
    /// </summary>
    private static Dictionary<string, ItemRarity> ceilings = null!;

    internal static void Initialize(Harmony harmony)
    {
        // The startup parse is not caught, so a malformed setting makes Initialize throw a
        // FormatException.
        ceilings = ReadCeilings(Plugin.CreatureRarityCeilings.Value);
        Plugin.CreatureRarityCeilings.SettingChanged += (_, _) =>
        {
            try { ceilings = ReadCeilings(Plugin.CreatureRarityCeilings.Value); }
            catch (FormatException error) { Debug.LogError(error.Message + " The previous rarity ceilings stay in effect."); }
        };

        var owner = typeof(LootRoller).Assembly.GetType("EpicLoot.EpicLootDropsHelper")!;
        var mine = typeof(CreatureLootBalance);
        harmony.Patch(AccessTools.Method(owner, "OnCharacterDeath",
                [typeof(string), typeof(int), typeof(Vector3)]),
            prefix: new HarmonyMethod(mine, nameof(BeginDeath)), finalizer: new HarmonyMethod(mine, nameof(EndDeath)));
        harmony.Patch(AccessTools.Method(typeof(LootRoller), nameof(LootRoller.ResolveLootDrop)),
            prefix: new HarmonyMethod(mine, nameof(SelectCreatureStonePool)));
        // Priority.Last runs the cap after other postfixes have adjusted the weights.
        harmony.Patch(AccessTools.Method(typeof(LootRoller), nameof(LootRoller.GetRarityWeights)),
            postfix: new HarmonyMethod(mine, nameof(CapRarity)) { priority = Priority.Last });
    }

    /// <summary>
    /// A creature counts only if its prefab has a Character that is not a boss; unknown prefabs
    /// clear the name.
    /// </summary>
    private static void BeginDeath(string __0, out string __state)
    {
        __state = creatureName!;
        Character? character = ZNetScene.instance.GetPrefab(__0)?.GetComponent<Character>();
        creatureName = character != null && !character.IsBoss() ? __0 : null;
    }

    /// <summary>
    /// As a finalizer this runs whether or not the death handler throws, so the name never outlives
    /// the call.
    /// </summary>
    private static void EndDeath(string __state) => creatureName = __state;

    // Malformed or duplicate entries are rejected as a whole, so the settings callback can keep the last
    // complete table.
    internal static Dictionary<string, ItemRarity> ReadCeilings(string setting)
    {
        var values = new Dictionary<string, ItemRarity>();
        // Example: "Troll:Rare, Serpent : Epic" gives {Troll: Rare, Serpent: Epic}; blank entries
        // are skipped, so an empty setting yields an empty table and no caps.
        foreach (string entry in setting.Split(','))
        {
            if (entry.Trim().Length == 0)
                continue;
            string[] parts = entry.Split(':');
            string prefab = parts[0].Trim();
            // An entry without a colon, or with two, gets an empty rarity, which fails the
            // case-sensitive name check below.
            string rarity = parts.Length == 2 ? parts[1].Trim() : string.Empty;
            // A repeated prefab such as "Troll:Rare,Troll:Epic" throws instead of letting the last
            // entry win.
            if (prefab.Length == 0 || Array.IndexOf(Enum.GetNames(typeof(ItemRarity)), rarity) < 0 || values.ContainsKey(prefab))
                throw new FormatException("Creature loot rarity ceilings: \"" + entry.Trim() + "\" is not a Prefab:Rarity pair for a new creature.");
            values[prefab] = (ItemRarity)Enum.Parse(typeof(ItemRarity), rarity);
        }
        return values;
    }

    private static void SelectCreatureStonePool(ref LootDrop __0)
    {
        if (creatureName is null)
            return;
        if (__0.Item != "ShardStone_AshLands" && __0.Item != "ShardStone_DeepNorth")
            return;
        string pool = __0.Item == "ShardStone_AshLands" ? "CreatureShardStone_AshLands" : "CreatureShardStone_DeepNorth";
        if (!LootRoller.ItemSets.ContainsKey(pool))
            return;
        // A new LootDrop replaces the by-ref argument, so the drop object passed in is left
        // unchanged.
        __0 = new LootDrop { Item = pool, Weight = __0.Weight, Rarity = __0.Rarity, RarityItems = __0.RarityItems };
    }

    private static void CapRarity(Dictionary<ItemRarity, float> __result)
    {
        // Weights stay as rolled outside a tracked death or for creatures without a configured
        // ceiling.
        if (creatureName is null || !ceilings.TryGetValue(creatureName, out ItemRarity ceiling))
            return;
        float redirected = 0f;
        // Example with ceiling Rare: Magic 50, Rare 30, Epic 15, Legendary 5 becomes Magic 50,
        // Rare 50, Epic 0, Legendary 0, keeping the total at 100.
        foreach (ItemRarity rarity in Rarities.All)
        {
            if (rarity <= ceiling || !__result.TryGetValue(rarity, out float weight))
                continue;
            redirected += weight;
            __result[rarity] = 0f;
        }
        if (redirected > 0f)
            __result[ceiling] = __result.TryGetValue(ceiling, out float kept) ? kept + redirected : redirected;
    }
}
