/*
 * Widens EpicLoot's LuckyLoot protection test so that every prefab named in the Mould list also
 * counts as protected, in addition to whatever the original check accepts.
 */
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // --- Extend EpicLoot's protected Mould definition to every released Mould ---
    [HarmonyPatch(typeof(LuckyLoot), nameof(LuckyLoot.IsProtected))]
    internal static class MouldLuckyLoot
    {
        /// <summary>
        /// Ordinal comparison is case-sensitive, so each entry must match the prefab name exactly,
        /// including mixed spellings such as MoldArmormediumChest.
        /// </summary>
        private static readonly HashSet<string> Moulds = new HashSet<string>(
            System.StringComparer.Ordinal)
        {
            "MoldArmorGoldChest", "MoldArmorGoldHelmet", "MoldArmorGoldLegs",
            "MoldArmorMageChest", "MoldArmorMageHelmet", "MoldArmorMageLegs",
            "MoldArmormediumChest", "MoldArmorMediumHelmet", "MoldArmorMediumLegs",
            "MoldAtgeir", "MoldAxe", "MoldAxe2H", "MoldBow", "MoldCrossbow",
            "MoldFistweapon", "MoldKeys", "MoldKnife", "MoldMace", "MoldMace2H",
            "MoldShieldBuckler", "MoldShieldRound", "MoldShieldTower",
            "MoldSmallParts", "MoldSpear", "MoldStafffrostorbs",
            "MoldStaffOrbofAhri", "MoldStaffspiritcaller", "MoldStaffthunderblood",
            "MoldSword", "MoldSword2H"
        };

        /// <summary>
        /// The OR keeps a native true result; otherwise the result is true only for a non-null
        /// prefab whose name is in the set.
        /// </summary>
        private static void Postfix(GameObject prefab, ref bool __result)
        {
            __result |= prefab && Moulds.Contains(prefab.name);
        }
    }
}
