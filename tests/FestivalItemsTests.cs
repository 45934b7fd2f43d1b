/*
 * Checks Plugin.MidsummerAllYear: turning it on enables the pieces and recipes of the local
 * player's Midsummer seasonal group, and turning it off disables them again. A player instantiated
 * while the setting is on, with no local player, finds the group's items enabled on wake. A group
 * that has lost an item is reported in DisabledFeatures.Summary until the setting goes off. In
 * finally the setting is switched off with the test player as local player before the previous one
 * is restored.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FestivalItemsTests
    {
        [Fact]
        public void MidsummerItemsStayAvailableWhileItsSettingIsOn()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject maypole = new GameObject("piece_maypole");
            Piece piece = maypole.AddComponent<Piece>();
            piece.m_enabled = false;
            Recipe crown = ScriptableObject.CreateInstance<Recipe>();
            crown.name = "Recipe_HelmetMidsummerCrown";
            crown.m_enabled = false;
            SeasonalItemGroup midsummer = ScriptableObject.CreateInstance<SeasonalItemGroup>();
            midsummer.name = "Midsummer";
            midsummer.Pieces.Add(maypole);
            midsummer.Recipes.Add(crown);
            Player player = Player.m_localPlayer = new GameObject("FestivalPlayer").AddComponent<Player>();
            player.m_seasonalItemGroups = new List<SeasonalItemGroup> { midsummer };
            Player spawned = null;
            try
            {
                Plugin.MidsummerAllYear.Value = true;
                Assert.Equal((true, true), (piece.m_enabled, crown.m_enabled));
                Plugin.MidsummerAllYear.Value = false;
                Assert.Equal((false, false), (piece.m_enabled, crown.m_enabled));
                // A player that wakes while the festival is kept finds its items on; a group that
                // lost an item is reported.
                midsummer.Recipes.Clear();
                // With no local player, switching the setting on has no group to apply to, so the
                // maypole stays off.
                Player.m_localPlayer = null;
                Plugin.MidsummerAllYear.Value = true;
                Assert.False(piece.m_enabled);
                // The clone's wake applies the kept festival to its copied group list.
                spawned = Object.Instantiate(player);
                Assert.True(piece.m_enabled);
                Assert.Contains("Midsummer no longer includes Recipe_HelmetMidsummerCrown", DisabledFeatures.Summary);
                Player.m_localPlayer = player;
                Plugin.MidsummerAllYear.Value = false;
                // Summary can be null once nothing is reported, so an empty string stands in for
                // the check.
                Assert.DoesNotContain("Midsummer", DisabledFeatures.Summary ?? "");
            }
            finally
            {
                Player.m_localPlayer = player;
                Plugin.MidsummerAllYear.Value = false;
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
                if (spawned != null) Object.Destroy(spawned.gameObject);
                Object.Destroy(maypole);
            }
        }
    }
}
