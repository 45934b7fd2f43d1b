/*
 * Checks GetGatedItemFromType in CraftingHistory mode. The test registers one sword under a type
 * and boss in GatedItemTypeHelper's static tables, removing it again in finally. It then varies
 * the valid boss list and the buyer's crafted items through TreasureProgression.Current. The sword
 * comes back only when it has been crafted and its boss is among the valid ones. CraftableItems
 * mode still returns it without a crafting history.
 */
using System.Collections.Generic;
using EpicLoot.GatedItemType;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EquipmentFallbackTests
    {
        [Fact]
        public void CraftingHistoryPickOfATypeDropsOnlyAnUnlockedItemGatedAtAValidTier()
        {
            _ = StartedPlugin.Plugin;
            (Player local, TreasureProgression.BuyerHistory history) = (Player.m_localPlayer, TreasureProgression.Current);
            GameObject player = new GameObject("FallbackPlayer");
            // The entry maps type to boss to item names; the details entry ties the same sword
            // back to that type and boss.
            var byBoss = new Dictionary<string, List<string>> { ["FallbackBoss"] = new() { "FallbackSword" } };
            GatedItemTypeHelper.ItemsByTypeAndBoss["FallbackSwords"] = byBoss;
            GatedItemTypeHelper.AllItemsWithDetails["FallbackSword"] = new GatedItemDetails { Type = "FallbackSwords", RequiredBosses = { "FallbackBoss" } };
            try
            {
                Player.m_localPlayer = player.AddComponent<Player>();
                // The first set passed is always empty here; only the list of valid bosses changes
                // between calls.
                string Pick(GatedItemTypeMode mode, params string[] bosses) =>
                    GatedItemTypeHelper.GetGatedItemFromType("FallbackSwords", mode, new HashSet<string>(), new List<string>(bosses));
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(1, new[] { "FallbackSword" });
                Assert.Equal("FallbackSword", Pick(GatedItemTypeMode.CraftingHistory, "FallbackBoss"));
                // Gated at a boss tier that is not among the valid ones: nothing drops.
                Assert.Null(Pick(GatedItemTypeMode.CraftingHistory, "OtherBoss"));
                // Not yet crafted: nothing drops, though other modes keep the pick.
                TreasureProgression.Current = new TreasureProgression.BuyerHistory(1, new string[0]);
                Assert.Null(Pick(GatedItemTypeMode.CraftingHistory, "FallbackBoss"));
                // Same uncrafted history, but this mode does not consult it, so the pick survives.
                Assert.Equal("FallbackSword", Pick(GatedItemTypeMode.CraftableItems, "FallbackBoss"));
            }
            finally
            {
                // These entries live in static tables shared with other tests, hence the removal.
                GatedItemTypeHelper.ItemsByTypeAndBoss.Remove("FallbackSwords");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("FallbackSword");
                Object.Destroy(player);
                (Player.m_localPlayer, TreasureProgression.Current) = (local, history);
            }
        }
    }
}
