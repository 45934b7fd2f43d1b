/*
 * Checks that an enchant goes ahead only for the item whose chances were on screen when the main
 * button was pressed. The panel is built by hand, with an EnchantingTableUI on the same screen and
 * a local player whose inventory holds the swords. The first sword is selected, shown for a frame,
 * pressed and finished, and it becomes magic. The second is then pressed, but a third is selected
 * before the enchant finishes, and neither ends up magic.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantProbabilityRefreshTests
    {
        [Fact]
        public void EnchantGoesAheadOnlyForTheItemWhoseChancesWereShownAtThePress()
        {
            _ = StartedPlugin.Plugin;
            (Player local, EnchantingTableUI table) = (Player.m_localPlayer, EnchantingTableUI.instance);
            GameObject screen = new GameObject("RefreshScreen"), info = new GameObject("RefreshInfo"), list = new GameObject("RefreshList");
            Player player = new GameObject("RefreshPlayer").AddComponent<Player>();
            try
            {
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                screen.AddComponent<EnchantingTableUI>();
                info.AddComponent<RectTransform>();
                info.transform.SetParent(screen.transform);
                EnchantUI panel = screen.AddComponent<EnchantUI>();
                (panel.EnchantInfo, panel.EnchantInfoScrollbar, panel.MainButton) = (info.AddComponent<TextMeshProUGUI>(), screen.AddComponent<Scrollbar>(), screen.AddComponent<Button>());
                panel.AvailableItems = list.AddComponent<MultiSelectItemList>();
                panel.AvailableItems.ListContainer = list.AddComponent<RectTransform>();
                ItemDrop.ItemData Sword()
                {
                    ItemDrop.ItemData sword = new ItemDrop.ItemData();
                    sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    // Each sword goes into the player's inventory list, so the enchant acts on an
                    // item the player holds.
                    player.m_inventory.GetAllItems().Add(sword);
                    return sword;
                }
                ItemDrop.ItemData first = Sword(), second = Sword();
                void Select(ItemDrop.ItemData item)
                {
                    panel.AvailableItems.SetItems(new[] { new InventoryItemListElement { Item = item } });
                    list.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
                }
                void Finish()
                {
                    // Two hundred frames give a started enchant time to finish.
                    for (int frame = 0; frame < 200; frame++) Frames.Step();
                }
                Select(first);
                // One frame after selecting lets the chances be drawn before the press.
                Frames.Step();
                panel.OnMainButtonClicked();
                Finish();
                Assert.True(first.IsMagic());
                // The selection changes between the press and the enchant: nothing is enchanted.
                Select(second);
                Frames.Step();
                panel.OnMainButtonClicked();
                // The third sword is selected after the press but before the frames run, so the
                // item shown at the press is no longer the selection.
                ItemDrop.ItemData third = Sword();
                Select(third);
                Finish();
                Assert.False(second.IsMagic() || third.IsMagic());
            }
            finally
            {
                foreach (GameObject gameObject in new[] { screen, info, list, player.gameObject }) Object.Destroy(gameObject);
                (Player.m_localPlayer, EnchantingTableUI.instance) = (local, table);
            }
        }
    }
}
