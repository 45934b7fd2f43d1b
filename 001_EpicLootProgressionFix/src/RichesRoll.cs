/*
 * Pools Riches effect totals across players for a monster's drops. Each local player stores its
 * total on its network object under TotalKey. The drop patch sums those values from every player
 * within the configured radius and then rolls one bonus stack from the sum.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Rolls Riches from the totals published by the players within the loot bonus radius.
    /// </summary>
    [HarmonyPatch(typeof(Riches_CharacterDrop_GenerateDropList_Patch), nameof(Riches_CharacterDrop_GenerateDropList_Patch.Postfix))]
    internal static class RichesRoll
    {
        internal static readonly int TotalKey = StringExtensionMethods.GetStableHashCode("epicloot_progression_riches");

        /// <summary>
        /// __1 is the drop list being built, and at most one entry is added to it. Returning false
        /// skips EpicLoot's own Riches postfix.
        /// </summary>
        private static bool Prefix(CharacterDrop __0, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __1)
        {
            var players = new System.Collections.Generic.List<Player>();
            Player.GetPlayersInRange(__0.transform.position, Plugin.LootBonusRadius.Value, players);
            var percent = 0f;
            foreach (var player in players)
            {
                var view = GameFields.CharacterView(player);
                if (view != null && view.IsValid())
                {
                    percent += view.GetZDO().GetFloat(TotalKey);
                }
            }

            var multiplier = percent / 100f;
            // && binds tighter than ||. A total of 50 gives a 0.5 chance to roll, 250 always
            // rolls, and zero or less never rolls.
            if (multiplier <= 0f || multiplier < 1f && Random.value >= multiplier)
            {
                return false;
            }

            var table = Riches_CharacterDrop_GenerateDropList_Patch.RichesTable;
            if (table.Count == 0)
            {
                Riches_CharacterDrop_GenerateDropList_Patch.UpdateRichesOnEffectSetup();
                table = Riches_CharacterDrop_GenerateDropList_Patch.RichesTable;
                if (table.Count == 0)
                {
                    return false;
                }
            }

            // Luck grows with totals above 100%; at 250 it ranges from 0 to 250. Against an entry
            // costing 40, a luck of 120 gives a count of 3. Luck below the cost falls back to the
            // lowest-cost entry.
            var luck = Random.value * 100f * Mathf.Max(1f, multiplier);
            var selected = table.ElementAt(Random.Range(0, table.Count));
            var count = luck / selected.Value;
            var dropped = count < 1f ? 0 : Mathf.RoundToInt(count);
            var item = selected.Key;
            var lowest = Riches_CharacterDrop_GenerateDropList_Patch.LowestCostEntry;
            if (dropped == 0 && lowest.Key != null)
            {
                dropped = Mathf.RoundToInt(luck / lowest.Value);
                item = lowest.Key;
            }

            if (dropped >= 1)
            {
                __1.Add(new(item, dropped));
            }

            return false;
        }
    }

    /// <summary>
    /// Publishes the local player's Riches total at most once a second, only when it changed.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class RichesTotal
    {
        /// <summary>
        /// This timer is shared, and only the local player advances it.
        /// </summary>
        private static float nextCheck;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextCheck)
            {
                return;
            }

            nextCheck = Time.time + 1f;
            var view = GameFields.CharacterView(__instance);
            if (view == null || !view.IsValid())
            {
                return;
            }

            var value = __instance.GetTotalActiveMagicEffectValue(MagicEffectType.Riches);
            var zdo = view.GetZDO();
            if (zdo.GetFloat(RichesRoll.TotalKey) != value)
            {
                zdo.Set(RichesRoll.TotalKey, value);
            }
        }
    }
}
