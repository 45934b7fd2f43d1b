/*
 * Checks that enchanting list rows under the table's root have their tooltips built late. SetItem
 * leaves topic and text empty, the table's Update fills them over a few frames, and a hover fills
 * one at once. A built tooltip takes the magic display name as its topic and starts with the
 * item's own tooltip text.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingTooltipDetailsTests
    {
        [Fact]
        public void TableRowTooltipsAreBuiltOnTheTablesNextFrameOrOnHover()
        {
            _ = StartedPlugin.Plugin;
            EnchantingTableUI previous = EnchantingTableUI.instance;
            GameObject tableObject = new GameObject("TooltipTable"), root = new GameObject("Root"), source = new GameObject("TooltipSource");
            try
            {
                root.transform.SetParent(tableObject.transform);
                EnchantingTableUI table = tableObject.AddComponent<EnchantingTableUI>();
                (table.Root, table.SourceTable) = (root, source.AddComponent<EnchantingTable>());
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                item.m_shared.m_name = "$tooltip_test_sword";
                // This rare magic item has a display name that differs from its raw name, so the
                // topic shows which name is used.
                item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, DisplayName = "Tooltip Test Sword" });
                UITooltip Row()
                {
                    MultiSelectItemListElement element = new GameObject("Row", typeof(RectTransform)).AddComponent<MultiSelectItemListElement>();
                    element.transform.SetParent(root.transform);
                    element.Tooltip = element.gameObject.AddComponent<UITooltip>();
                    element.SetItem(new InventoryItemListElement { Item = item });
                    return element.Tooltip;
                }
                // Filling the list leaves the tooltip empty; the table's frames build it, a few a frame.
                UITooltip first = Row();
                Assert.Equal(("", ""), (first.m_topic, first.m_text));
                // The loop allows at most 20 frames and stops once the text is filled, so the test
                // needs no exact count of rows per frame.
                for (int frame = 0; frame < 20 && first.m_text == ""; frame++)
                    table.Update();
                Assert.Equal("Tooltip Test Sword", first.m_topic);
                // StartsWith leaves room for lines after the item's own tooltip.
                Assert.StartsWith(item.GetTooltip(), first.m_text);
                // A hover builds the row's tooltip at once.
                UITooltip second = Row();
                Assert.Equal("", second.m_text);
                second.OnHoverStart(second.gameObject);
                Assert.StartsWith(item.GetTooltip(), second.m_text);
            }
            finally
            {
                // The rows go with the table object, since they are children of its root.
                Object.Destroy(tableObject);
                Object.Destroy(source);
                EnchantingTableUI.instance = previous;
            }
        }
    }
}
