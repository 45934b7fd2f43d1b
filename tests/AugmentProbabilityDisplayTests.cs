/*
 * Checks the AugmentUI effects text for a selected one-handed weapon carrying the AugListDamage
 * effect. With no SourceTable it lists no "‣" entries, and with one it lists three, among them the
 * current effect with its value. The two test definitions are added to the global AllDefinitions
 * and removed in finally, and EnchantingTableUI.instance is restored.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AugmentProbabilityDisplayTests
    {
        [Fact]
        public void AugmentListShowsTheCurrentEffectAndItsReplacementsAtTheTable()
        {
            _ = StartedPlugin.Plugin;
            EnchantingTableUI tableUI = EnchantingTableUI.instance;
            GameObject screen = new GameObject("AugmentListScreen"), list = new GameObject("AugmentListItems"), station = new GameObject("AugmentListTable");
            // Magic rarity values run from 2 to 4, and the sword's value of 3 lies inside that
            // range.
            MagicItemEffectDefinition.ValuesPerRarityDef values = new() { Magic = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 4 } };
            foreach (string type in new[] { "AugListDamage", "AugListSpeed" })
                MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type, DisplayText = type + " {0}", ValuesPerRarity = values };
            try
            {
                EnchantingTableUI table = screen.AddComponent<EnchantingTableUI>();
                GameObject body = Ui.Child<RectTransform>(screen, "AugmentListBody").gameObject;
                AugmentUI panel = body.AddComponent<AugmentUI>();
                // The refresh component is destroyed, so the list changes only through the
                // explicit OnAugmentIndexChanged calls below.
                Object.Destroy(panel.GetComponent<AugmentProbabilityRefresh>());
                panel.AvailableEffectsText = Ui.Child<TextMeshProUGUI>(body, "Effects");
                panel.AvailableItems = list.AddComponent<MultiSelectItemList>();
                panel.AvailableItems.ListContainer = list.AddComponent<RectTransform>();
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                sword.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect("AugListDamage", 3) } });
                panel.AvailableItems.SetItems(new[] { new InventoryItemListElement { Item = sword } });
                // Clicking the only list element selects the sword for augmenting.
                list.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
                // Away from a table there is nothing to list.
                panel.OnAugmentIndexChanged();
                Assert.DoesNotContain("‣", panel.AvailableEffectsText.text);
                table.SourceTable = station.AddComponent<EnchantingTable>();
                panel.OnAugmentIndexChanged();
                Assert.Contains("‣ AugListDamage 3 (current effect)", panel.AvailableEffectsText.text);
                // Splitting on "‣ " yields one more part than there are bullets, so four parts
                // mean three listed entries.
                Assert.Equal(3, panel.AvailableEffectsText.text.Split("‣ ").Length - 1);
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("AugListDamage");
                MagicItemEffectDefinitions.AllDefinitions.Remove("AugListSpeed");
                foreach (GameObject gameObject in new[] { screen, list, station }) Object.Destroy(gameObject);
                // The static instance is put back because the EnchantingTableUI added above may
                // have replaced it.
                EnchantingTableUI.instance = tableUI;
            }
        }
    }
}
