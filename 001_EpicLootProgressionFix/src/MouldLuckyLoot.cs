/*
 * Protects moulds and a fixed set of key drops from Lucky Loot, and caps mould drops from
 * characters at one of each. A postfix widens IsProtected. A last-priority finalizer on
 * CharacterDrop.GenerateDropList trims the finished drop list in place, and both parts share
 * IsMould.
 */
using System;
using System.Collections.Generic;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Mould loss is unrecoverable; its internal prefab names are trusted.
[HarmonyPatch(typeof(LuckyLoot), nameof(LuckyLoot.IsProtected))]
internal static class MouldLuckyLoot
{
    /// <summary>
    /// Prefab names are compared with ordinal rules, so case and spelling must match exactly.
    /// </summary>
    private static readonly HashSet<string> Moulds = new(
        StringComparer.Ordinal) {
        "MoldArmorGoldChest", "MoldArmorGoldHelmet", "MoldArmorGoldLegs",
        "MoldArmorMageChest", "MoldArmorMageHelmet", "MoldArmorMageLegs",
        "MoldArmormediumChest", "MoldArmorMediumHelmet",
        "MoldArmorMediumLegs", "MoldAtgeir", "MoldAxe", "MoldAxe2H",
        "MoldBow", "MoldCrossbow", "MoldFistweapon", "MoldKeys",
        "MoldKnife", "MoldMace", "MoldMace2H", "MoldShieldBuckler",
        "MoldShieldRound", "MoldShieldTower", "MoldSmallParts",
        "MoldSpear", "MoldStafffrostorbs", "MoldStaffOrbofAhri",
        "MoldStaffspiritcaller", "MoldStaffthunderblood", "MoldSword",
        "MoldSword2H"
    };
    private static readonly HashSet<string> ProtectedDrops = new(
        StringComparer.Ordinal) {
        "BloodGoldKey", "CryptKey", "DvergrKey",
        "HildirKey_forestcrypt", "HildirKey_mountaincave",
        "HildirKey_plainsfortress", "MemorialCoal", "OrbFrostFire",
        "OrbThunderBlood"
    };

    /// <summary>
    /// False for null or destroyed prefabs.
    /// </summary>
    internal static bool IsMould(GameObject prefab) =>
        prefab && Moulds.Contains(prefab.name);

    /// <summary>
    /// Can only turn the result to true; a prefab that is already protected stays protected.
    /// </summary>
    private static void Postfix(GameObject prefab, ref bool __result) => __result =
        __result || IsMould(prefab) ||
        (prefab && ProtectedDrops.Contains(prefab.name));
}

// EpicLoot 0.10.11 checks quantity before prefab, so a firing drop can be
// multiplied first.
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class MouldQuantities
{
    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(CharacterDrop __instance,
        List<KeyValuePair<GameObject, int>> __result, Exception __exception)
    {
        // Skips failed runs and drop sources without a Character. A void finalizer leaves any
        // exception as it was thrown.
        if (__exception == null && __result != null &&
            __instance.GetComponent<Character>())
            Limit(__result);
    }

    /// <summary>
    /// Compacts the list in place and keeps its order. The first positive entry per mould name
    /// stays, with quantity 1; later entries for that name and non-positive ones are dropped; other
    /// drops are untouched. Example: MoldAxe 3, Coins 5, MoldAxe 2 becomes MoldAxe 1, Coins 5, and
    /// RemoveRange cuts the one leftover slot.
    /// </summary>
    internal static void Limit(List<KeyValuePair<GameObject, int>> drops)
    {
        HashSet<string> firedMoulds = null;
        int kept = 0;
        for (int index = 0; index < drops.Count; index++)
        {
            var drop = drops[index];
            if (MouldLuckyLoot.IsMould(drop.Key))
            {
                // The set is created only once a mould appears.
                firedMoulds ??= new HashSet<string>(StringComparer.Ordinal);
                if (drop.Value <= 0 || !firedMoulds.Add(drop.Key.name)) continue;
                drop = new KeyValuePair<GameObject, int>(drop.Key, 1);
            }
            drops[kept++] = drop;
        }
        if (kept < drops.Count) drops.RemoveRange(kept, drops.Count - kept);
    }
}
