/*
 * Checks that a legendary item of a registered set shows that set's rune sprite on its slot marker
 * and on a marker child under its icon. It also checks that a rare item without a set turns both
 * markers off. The set is added to the shared set table here and removed in finally.
 */
using EpicLoot;
using EpicLoot.LegendarySystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SetRunesTests
    {
        [Fact]
        public void SetPiecesShowTheirSetsRuneOnSlotsAndIcons()
        {
            _ = StartedPlugin.Plugin;
            UniqueLegendaryHelper.AllSets["Sif"] = new LegendarySetInfo { ID = "Sif" };
            GameObject slot = new GameObject("slot"), icon = new GameObject("icon");
            try
            {
                Image marker = RuneIcons.Child<Image>(slot, "setItem");
                Image picture = icon.AddComponent<Image>();
                ItemDrop.ItemData piece = new ItemDrop.ItemData(), sword = new ItemDrop.ItemData();
                piece.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, SetID = "Sif" });
                sword.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare });

                API.ApplyMagicItemBackground(slot, piece, true);
                // The slot marker's sprite is named from the set ID, here SetRune followed by Sif.
                Assert.Equal("SetRuneSif", marker.sprite.name);
                ItemBackgroundHelper.UpdateIconSetMarker(picture, piece);
                // Assert.Same requires the icon marker to reuse the slot's sprite object itself,
                // not an equal copy.
                Assert.Same(marker.sprite, icon.transform.Find("EL_SetItemMarker").GetComponent<Image>().sprite);

                API.ApplyMagicItemBackground(slot, sword, true);
                Assert.False(marker.enabled);
                ItemBackgroundHelper.UpdateIconSetMarker(picture, sword);
                Assert.False(icon.transform.Find("EL_SetItemMarker").gameObject.activeSelf);
            }
            finally
            {
                UniqueLegendaryHelper.AllSets.Remove("Sif");
                Object.Destroy(slot);
                Object.Destroy(icon);
            }
        }
    }
}
