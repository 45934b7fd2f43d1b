/*
 * Checks that AugmentUI fills its effect list by itself after one frame once a sword is selected,
 * and that pressing the main button captures the item's effects at that moment. If the sword's
 * effect value changes after the press, a hundred frames later the value is still the edited one.
 * If nothing changes, Effects[0] ends with the value 1. The test definitions, the local player and
 * EnchantingTableUI.instance are set up and then restored.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AugmentProbabilityRefreshTests
    {
        [Fact]
        public void AugmentPanelListsTheChoicesAndActsOnlyOnTheInputsShownAtThePress()
        {
            _ = StartedPlugin.Plugin;
            (Player local, EnchantingTableUI tableUI) = (Player.m_localPlayer, EnchantingTableUI.instance);
            GameObject screen = new GameObject("AugmentScreen"), list = new GameObject("AugmentList"), station = new GameObject("AugmentTable");
            Player player = new GameObject("AugmentPlayer").AddComponent<Player>();
            // Values run from 1 to 3 for Magic, so the sword's 5 and the later 4 both lie outside
            // that range, while the finished augment's 1 lies inside it.
            MagicItemEffectDefinition.ValuesPerRarityDef values = new() { Magic = new MagicItemEffectDefinition.ValueDef { MinValue = 1, MaxValue = 3 } };
            foreach (string type in new[] { "AugShowDamage", "AugShowSpeed" })
                MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type, DisplayText = type + " {0}", ValuesPerRarity = values };
            try
            {
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                screen.AddComponent<EnchantingTableUI>().SourceTable = station.AddComponent<EnchantingTable>();
                GameObject body = Ui.Child<RectTransform>(screen, "AugmentBody").gameObject;
                AugmentUI panel = body.AddComponent<AugmentUI>();
                (panel.AvailableEffectsHeader, panel.AvailableEffectsText, panel.AvailableEffectsScrollbar) = (Ui.Child<TextMeshProUGUI>(body, "Header"), Ui.Child<TextMeshProUGUI>(body, "Effects"), Ui.Child<Scrollbar>(body, "Scroll"));
                panel.AvailableItems = list.AddComponent<MultiSelectItemList>();
                panel.AvailableItems.ListContainer = list.AddComponent<RectTransform>();
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                sword.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect("AugShowDamage", 5) } });
                player.m_inventory.GetAllItems().Add(sword);
                panel.AvailableItems.SetItems(new[] { new InventoryItemListElement { Item = sword } });
                list.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
                // A single frame lets the panel refresh itself; no OnAugmentIndexChanged call is
                // made here.
                Frames.Step();
                Assert.Contains("AugShowDamage 5 (current effect)", panel.AvailableEffectsText.text);
                Assert.Equal(3, panel.AvailableEffectsText.text.Split("‣ ").Length - 1);
                // Alpha 1 on the text's CanvasGroup shows that the filled list is visible.
                Assert.Equal(1f, panel.AvailableEffectsText.GetComponent<CanvasGroup>().alpha);
                // The effect changes between the press and the augment: the augment is cancelled.
                panel.OnMainButtonClicked();
                MagicItem changed = sword.GetMagicItem();
                changed.Effects[0].EffectValue = 4;
                sword.SaveMagicItem(changed);
                // A hundred frames give a delayed augment time to run, so a value still at 4 means
                // the augment was cancelled, not just still pending.
                for (int frame = 0; frame < 100; frame++) Frames.Step();
                Assert.Equal(4f, sword.GetMagicItem().Effects[0].EffectValue);
                // Unchanged inputs go ahead.
                panel.OnMainButtonClicked();
                for (int frame = 0; frame < 100; frame++) Frames.Step();
                // The value 1 shows that the augment went through using the inputs captured at
                // this second press.
                Assert.Equal(1f, sword.GetMagicItem().Effects[0].EffectValue);
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("AugShowDamage");
                MagicItemEffectDefinitions.AllDefinitions.Remove("AugShowSpeed");
                // The player object is destroyed along with the UI objects because it was made
                // only for this test.
                foreach (GameObject gameObject in new[] { screen, list, station, player.gameObject }) Object.Destroy(gameObject);
                (Player.m_localPlayer, EnchantingTableUI.instance) = (local, tableUI);
            }
        }
    }
}
