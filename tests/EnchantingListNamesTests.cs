/*
 * Checks that an enchanting list row drops the "Rune: " prefix from a rune's name while keeping
 * the colour tags around it. It also checks that the same prefix stays on an item that is no rune.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingListNamesTests
    {
        [Fact]
        public void RuneRowsDropTheRunePrefixAndKeepTheirColour()
        {
            _ = StartedPlugin.Plugin;
            GameObject row = new GameObject("EnchantListRow"), label = new GameObject("EnchantListName");
            GameObject runestone = new GameObject("EtchedRunestoneFrost");
            try
            {
                MultiSelectItemListElement element = row.AddComponent<MultiSelectItemListElement>();
                element.ItemName = label.AddComponent<TextMeshProUGUI>();
                // The rune is built from a runestone drop prefab, the Tool type and a saved
                // FrostDamage effect.
                ItemDrop.ItemData rune = new ItemDrop.ItemData { m_dropPrefab = runestone };
                (rune.m_shared.m_name, rune.m_shared.m_itemType) = ("<color=#d078ff>Rune: Frost Bite</color>", ItemDrop.ItemData.ItemType.Tool);
                rune.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect("FrostDamage", 5) } });
                element.SetItem(new InventoryItemListElement { Item = rune });
                // Only the prefix text is removed; the color tag that wrapped it still wraps the
                // rest.
                Assert.Equal("<color=#d078ff>Frost Bite</color>", element.ItemName.text);
                // An item that is no rune keeps its name.
                ItemDrop.ItemData book = new ItemDrop.ItemData();
                // This book has the prefix but no drop prefab, no Tool type and no magic data.
                book.m_shared.m_name = "Rune: A Primer";
                element.SetItem(new InventoryItemListElement { Item = book });
                Assert.Equal("Rune: A Primer", element.ItemName.text);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { row, label, runestone }) Object.Destroy(gameObject);
            }
        }
    }
}
