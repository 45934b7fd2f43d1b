/*
 * Checks how set rune rows count in the rune window's list of available runes, compared with a row
 * used outside that window. The player carries two stacks of one set's rune (3 and 1) and one
 * stack of another set's rune (2). The list is built from one item per set. Each row shows
 * selected over carried total, selects at most one rune and starts with its selected label hidden.
 * The bare prefab row shows the plain stack count and keeps whatever quantity is asked.
 */
using System.Linq;
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SetRuneCountsTests
    {
        /// <summary>
        /// Builds a legendary rune for the given set with a stack cap of 10, and stores the set ID
        /// as magic item data through SaveMagicItem.
        /// </summary>
        private static ItemDrop.ItemData SetRune(string set, int stack)
        {
            ItemDrop.ItemData rune = new ItemDrop.ItemData { m_stack = stack };
            (rune.m_shared.m_name, rune.m_shared.m_maxStackSize) = ("$mod_epicloot_setrune", 10);
            rune.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Legendary, SetID = set });
            return rune;
        }

        [Fact]
        public void SetRuneRowsTakeOneRuneAndShowUsedOfAvailable()
        {
            _ = StartedPlugin.Plugin;
            // The local player is a static shared across tests, so it is saved here and put back
            // in the finally block.
            Player previous = Player.m_localPlayer;
            GameObject gameObject = new GameObject("SetRunePlayer"), window = new GameObject("RuneUI", typeof(RectTransform));
            GameObject prefab = new GameObject("RuneRow", typeof(RectTransform));
            try
            {
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop.ItemData wolf = SetRune("RuneCountWolf", 3), bear = SetRune("RuneCountBear", 2);
                // The wolf row's total of 4 is the sum of both wolf stacks, 3 + 1, not only the
                // stack the row was built from.
                player.m_inventory.GetAllItems().AddRange(new[] { wolf, SetRune("RuneCountWolf", 1), bear });
                // The rune window's list of available runes, whose rows come from the row prefab.
                MultiSelectItemListElement row = prefab.AddComponent<MultiSelectItemListElement>();
                row.ItemTotalQuantity = Ui.Child<TextMeshProUGUI>(prefab, "Total");
                row.ItemSelectedQuantity = Ui.Child<TextMeshProUGUI>(prefab, "Selected");
                RuneUI runes = window.AddComponent<RuneUI>();
                runes.AvailableRunes = Ui.Child<MultiSelectItemList>(window, "AvailableRunes");
                runes.AvailableRunes.ElementPrefab = row;
                runes.AvailableRunes.ListContainer = Ui.Child<RectTransform>(runes.AvailableRunes.gameObject, "List");
                runes.AvailableRunes.SetItems(new[] { wolf, bear }.Select(rune => new InventoryItemListElement { Item = rune }));
                MultiSelectItemListElement[] rows = runes.AvailableRunes.ListContainer.GetComponentsInChildren<MultiSelectItemListElement>();
                Assert.Equal(new[] { "0 / 4", "0 / 2" }, rows.Select(element => element.ItemTotalQuantity.text));
                Assert.False(rows[0].ItemSelectedQuantity.gameObject.activeSelf);
                // Asking for five wolf runes selects one.
                rows[0].SelectQuantity(5, false);
                Assert.Equal((1, "1 / 4"), (rows[0].GetSelectedQuantity(), rows[0].ItemTotalQuantity.text));
                // A set rune row outside the rune window keeps its quantity.
                row.SetItem(new InventoryItemListElement { Item = wolf });
                row.SelectQuantity(5, false);
                Assert.Equal((5, "3"), (row.GetSelectedQuantity(), row.ItemTotalQuantity.text));
            }
            finally
            {
                foreach (GameObject root in new[] { gameObject, window, prefab })
                    Object.Destroy(root);
                Player.m_localPlayer = previous;
            }
        }
    }
}
