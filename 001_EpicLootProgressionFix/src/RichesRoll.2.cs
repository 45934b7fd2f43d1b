using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Sum the Riches value of every player in range and roll once for a single riches drop.
    [HarmonyPatch(typeof(Riches_CharacterDrop_GenerateDropList_Patch), "Postfix")]
    internal static class RichesRoll
    {
        internal static readonly int TotalKey = "epicloot_progression_riches".GetStableHashCode();

        // A shared roll, scaled by the total, picks a random entry; its amount is the roll divided by the entry's
        // cost, falling back to the cheapest entry when that stays below one.
        private static bool Prefix(CharacterDrop __0, ref List<KeyValuePair<GameObject, int>> __1)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(__0.transform.position, Plugin.LootBonusRadius.Value, players);
            var total = 0f;
            foreach (var player in players)
            {
                var view = GameFields.CharacterView(player);
                if (view != null && view.IsValid())
                    total += view.GetZDO().GetFloat(TotalKey, 0f);
            }
            var chance = total / 100f;
            if (chance <= 0f || chance < 1f && Random.value >= chance)
                return false;
            var richesTable = Riches_CharacterDrop_GenerateDropList_Patch.RichesTable;
            if (richesTable.Count == 0)
            {
                // Build the table if it has not been set up yet.
                Riches_CharacterDrop_GenerateDropList_Patch.UpdateRichesOnEffectSetup();
                richesTable = Riches_CharacterDrop_GenerateDropList_Patch.RichesTable;
                if (richesTable.Count == 0)
                    return false;
            }
            var shared = Random.value * 100f * Mathf.Max(1f, chance);
            var selected = richesTable.ElementAt(Random.Range(0, richesTable.Count));
            var ratio = shared / selected.Value;
            var amount = ratio < 1f ? 0 : Mathf.RoundToInt(ratio);
            var prefab = selected.Key;
            var lowest = Riches_CharacterDrop_GenerateDropList_Patch.LowestCostEntry;
            if (amount == 0 && lowest.Key != null)
            {
                amount = Mathf.RoundToInt(shared / lowest.Value);
                prefab = lowest.Key;
            }
            if (amount >= 1)
                __1.Add(new KeyValuePair<GameObject, int>(prefab, amount));
            return false;
        }
    }
}
