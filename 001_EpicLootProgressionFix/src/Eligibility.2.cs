using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// What this character may be given by their crafting history alone: through TreasureProgression while a
// treasure roll is running, through CraftingHistory otherwise.
internal static class Eligibility
{
    internal static bool CraftingMode => EpicLoot.EpicLoot.GetGatedItemTypeMode() == GatedItemTypeMode.CraftingMaterials;

    // The items a roll for this entry may resolve to: loot sets expanded, ungated items that cannot be magic
    // passed through, gated items and types narrowed to what has been crafted.
    internal static List<string> Candidates(string item)
    {
        List<string> found = [];
        if (string.IsNullOrEmpty(item) || LootDenyList.IsDenied(item))
        {
            return found;
        }

        if (LootRoller.LootSetContainsEntry(item))
        {
            foreach (LootTable table in LootRoller.GetFullyResolvedLootTable(item))
            {
                foreach (LootDrop drop in table.Loot.Where(x => x.Weight > 0))
                {
                    found.AddRange(Candidates(drop.Item));
                }
            }

            return found.Distinct().ToList();
        }

        if (GatedItemTypeHelper.ItemsByTypeAndBoss.ContainsKey(item))
        {
            return FromType(item, GatedItemTypeHelper.DetermineValidBosses(GatedItemTypeMode.CraftingMaterials, false, null));
        }

        if (!GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(item, out GatedItemDetails details))
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop itemPrefab = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemPrefab != null && !EpicLoot.EpicLoot.IsAllowedMagicItemType(itemPrefab.m_itemData))
            {
                found.Add(item);
            }

            return found;
        }

        if (IsCraftingEligible(item))
        {
            return [item];
        }

        // A gated item not yet crafted: look through its type at the tiers it needs, then the type's fallback.
        List<string> tiers = GatedItemTypeHelper.DetermineValidBosses(GatedItemTypeMode.CraftingMaterials, false, details.RequiredBosses);
        return FromType(details.Type, tiers);
    }

    // A type: its crafted items at the first tier that has any, else those of the type its fallback names,
    // and once all tiers are exhausted, the type's fallback item.
    private static List<string> FromType(string type, List<string> tiers)
    {
        List<string> found = [];
        foreach (string tier in tiers)
        {
            found = AtTier(type, tier);
            if (found.Count > 0)
            {
                return found;
            }

            if (GatedItemTypeHelper.FallbackByType.TryGetValue(type, out var metalTool) &&
                !string.IsNullOrEmpty(metalTool.Type) && metalTool.Type != type)
            {
                found = AtTier(metalTool.Type, tier);
                if (found.Count > 0)
                {
                    return found;
                }
            }
        }

        if (GatedItemTypeHelper.FallbackByType.TryGetValue(type, out Fallback fallback) &&
            IsCraftingEligibleAtTiers(fallback.Item, tiers))
        {
            found.Add(fallback.Item);
        }

        return found;
    }

    // Not denied, and unlocked in the running treasure roll or else in the crafting history.
    internal static bool IsCraftingEligible(string item)
    {
        return !string.IsNullOrEmpty(item)
               && !LootDenyList.IsDenied(item)
               && (TreasureProgression.Current == null
                   ? CraftingHistory.IsUnlocked(item)
                   : TreasureProgression.Current.Unlocked.Contains(item));
    }

    // Eligible, and gated by at least one of the given tiers.
    internal static bool IsCraftingEligibleAtTiers(string item, List<string> tiers)
    {
        return IsCraftingEligible(item)
               && GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(item, out GatedItemDetails details)
               && details.RequiredBosses.Any(tiers.Contains);
    }

    private static List<string> AtTier(string type, string tier)
    {
        return GatedItemTypeHelper.ItemsByTypeAndBoss.TryGetValue(type, out Dictionary<string, List<string>> byBoss)
            && byBoss.TryGetValue(tier, out List<string> items)
            ? items.Where(IsCraftingEligible).Distinct().ToList()
            : [];
    }
}

// The roll itself, narrowed to this character's eligible items.
[HarmonyPatch(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.GetGatedItemNameFromItemOrType))]
internal static class EquipmentRoll
{
    // What the roll just refused to hand this character, for the missing-item report.
    internal static string Withheld;

    private static bool Prefix(string itemOrType, GatedItemTypeMode gatedMode, ref string __result)
    {
        Withheld = null;
        if (gatedMode != GatedItemTypeMode.CraftingMaterials)
        {
            return true;
        }

        if (Player.m_localPlayer == null && TreasureProgression.Current == null)
        {
            // Without a player or a treasure roll the game rolls, unless a fallback is needed.
            if (!BossLoot.NeedsFallback && !BountyLoot.NeedsFallback)
            {
                return true;
            }

            __result = "Club";
            return false;
        }

        List<string> candidates = Eligibility.Candidates(itemOrType);
        if (candidates.Count == 0 && (BossLoot.NeedsFallback || BountyLoot.NeedsFallback))
        {
            __result = "Club";
            return false;
        }

        Withheld = candidates.Count == 0 ? itemOrType : null;
        __result = candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
        return false;
    }
}

// The game's missing-item error after a withheld roll is logged as a withheld item instead; any other
// such error is passed on as it was.
internal static class WithheldEquipmentLog
{
    private static ManualLogSource logger;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        logger = log;
        harmony.Patch(AccessTools.Method(typeof(LootRoller), "SpawnNormalItem"),
            transpiler: new HarmonyMethod(typeof(WithheldEquipmentLog), nameof(Transpiler)));
    }

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        List<HarmonyLib.CodeInstruction> code = instructions.ToList();
        var logError = AccessTools.Method(typeof(EpicLoot.EpicLoot), nameof(EpicLoot.EpicLoot.LogError));
        int error = code.FindIndex(x => x.Calls(logError));
        if (error < 0 || code.FindLastIndex(x => x.Calls(logError)) != error ||
            code[error].labels.Count > 0 ||
            !code.Take(error).Any(x => x.opcode == System.Reflection.Emit.OpCodes.Ldstr
                && x.operand as string == "Tried to spawn loot ("))
        {
            throw new System.InvalidOperationException("EpicLoot's item spawn changed; expected one missing-item error.");
        }

        code.Insert(error, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1));
        code[error + 1].operand = AccessTools.Method(typeof(WithheldEquipmentLog), nameof(Report));
        return code;
    }

    private static void Report(string error, string source)
    {
        string item = EquipmentRoll.Withheld;
        EquipmentRoll.Withheld = null;
        string type = item == null || LootDenyList.IsDenied(item) ? null
            : GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(item, out var details) ? details.Type
            : GatedItemTypeHelper.ItemsByTypeAndBoss.ContainsKey(item) ? item
            : null;
        if (type == null)
        {
            EpicLoot.EpicLoot.LogError(error);
            return;
        }

        logger.LogInfo("Withheld " + item + " from " + source?.Replace("(Clone)", "") + "'s loot: " +
            (TreasureProgression.Current != null
                ? $"treasure buyer {TreasureProgression.Current.BuyerId}'s"
                : $"{Player.m_localPlayer.GetPlayerName()}'s") +
            " crafting history has no " + type + " or their fallback up to that tier.");
    }
}

// A gated item picked from a type that this character has not crafted at the given tiers is withheld.
[HarmonyPatch(typeof(GatedItemTypeHelper), nameof(GatedItemTypeHelper.GetGatedItemFromType), new[]
{
    typeof(string), typeof(GatedItemTypeMode), typeof(System.Collections.Generic.HashSet<string>),
    typeof(List<string>), typeof(bool), typeof(bool), typeof(bool), typeof(System.Random)
})]
internal static class EquipmentFallback
{
    private static void Postfix(GatedItemTypeMode mode, List<string> validBosses, ref string __result)
    {
        if (mode == GatedItemTypeMode.CraftingMaterials && Player.m_localPlayer != null &&
            !Eligibility.IsCraftingEligibleAtTiers(__result, validBosses))
        {
            __result = null;
        }
    }
}
