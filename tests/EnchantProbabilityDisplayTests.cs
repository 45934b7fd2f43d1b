/*
 * Checks that selecting an item at the enchant panel fills its info text with a chance section.
 * The text starts with the Magic rarity name, contains a "Chance on finished item" line, and has
 * no available-effects heading. The panel is assembled by hand: an EnchantUI, a TextMeshPro info
 * text, a scrollbar, a button, and a MultiSelectItemList holding one plain one-handed sword.
 * Clicking the list element and stepping one frame lets the panel redraw.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantProbabilityDisplayTests
    {
        [Fact]
        public void EnchantPanelShowsTheChanceSectionInPlaceOfTheEffectList()
        {
            _ = StartedPlugin.Plugin;
            GameObject screen = new GameObject("EnchantScreen"), info = new GameObject("EnchantInfo"), list = new GameObject("EnchantList");
            try
            {
                info.AddComponent<RectTransform>();
                info.transform.SetParent(screen.transform);
                EnchantUI panel = screen.AddComponent<EnchantUI>();
                (panel.EnchantInfo, panel.EnchantInfoScrollbar, panel.MainButton) = (info.AddComponent<TextMeshProUGUI>(), screen.AddComponent<Scrollbar>(), screen.AddComponent<Button>());
                panel.AvailableItems = list.AddComponent<MultiSelectItemList>();
                panel.AvailableItems.ListContainer = list.AddComponent<RectTransform>();
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                panel.AvailableItems.SetItems(new[] { new InventoryItemListElement { Item = sword } });
                // Clicking the element the list generated selects the sword the way a player's
                // click would.
                list.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
                Frames.Step();
                string text = panel.EnchantInfo.text;
                Assert.StartsWith(EpicLoot.EpicLoot.GetRarityDisplayName(ItemRarity.Magic), text);
                Assert.Contains("Chance on finished item\n", text);
                // The heading is compared in localized form, since that is how it would appear in
                // the text.
                Assert.DoesNotContain(Localization.instance.Localize("$mod_epicloot_augment_availableeffects"), text);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { screen, info, list }) Object.Destroy(gameObject);
            }
        }
    }
}
