/*
 * Checks how the disenchant panel's available-items list marks magic items. A magic row gets a
 * star text after its name: at a percentage position when the name field is wide, and after a
 * non-breaking space when it is narrow. A non-magic name is left as it is. The test builds a row
 * prefab with a TextMeshPro name and a DisenchantUI with a MultiSelectItemList, then feeds the
 * list an epic axe with one FreeBuild effect and a plain club.
 */
using System.Linq;
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ItemListStarsTests
    {
        private static ItemDrop.ItemData Item(string name, string effect)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            // Only an item given an effect is saved as a magic item: Epic, with that single
            // effect.
            if (effect != null) item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(effect, 1) } });
            return item;
        }

        [Fact]
        public void AvailableItemRowsShowTheBestTierIconAtTheRightOfTheNameOrAfterIt()
        {
            _ = StartedPlugin.Plugin;
            bool defined = MagicItemEffectDefinitions.AllDefinitions.ContainsKey("FreeBuild");
            // The FreeBuild definition is added only if absent and removed afterwards only in that
            // case, so a definition already present is left alone.
            if (!defined) MagicItemEffectDefinitions.AllDefinitions["FreeBuild"] = new MagicItemEffectDefinition { Type = "FreeBuild" };
            GameObject panelObject = new GameObject("StarsPanel", typeof(RectTransform)), prefab = new GameObject("StarsRow", typeof(RectTransform));
            try
            {
                MultiSelectItemListElement row = prefab.AddComponent<MultiSelectItemListElement>();
                GameObject name = new GameObject("Name", typeof(RectTransform));
                name.transform.SetParent(prefab.transform);
                row.ItemName = name.AddComponent<TextMeshProUGUI>();
                DisenchantUI panel = panelObject.AddComponent<DisenchantUI>();
                panel.AvailableItems = panelObject.AddComponent<MultiSelectItemList>();
                panel.AvailableItems.ElementPrefab = row;
                panel.AvailableItems.ListContainer = new GameObject("List").AddComponent<RectTransform>();
                panel.AvailableItems.ListContainer.SetParent(panelObject.transform);
                string[] Names(float width)
                {
                    // The name field's width picks the layout: a width of 400 yields "<pos=63%>",
                    // and a width of 100 puts the stars right after the name.
                    row.ItemName.rectTransform.sizeDelta = new Vector2(width, 30f);
                    panel.AvailableItems.SetItems(new[] { Item("Axe", "FreeBuild"), Item("Club", null) }.Select(item => new InventoryItemListElement { Item = item }));
                    return panel.AvailableItems.ListContainer.GetComponentsInChildren<MultiSelectItemListElement>().Select(element => element.ItemName.text).ToArray();
                }
                // A three-star axe in a wide row gets its icon at the right edge; a mundane club gets none.
                Assert.Equal(new[] { "Axe<pos=63%>*** ", "Club" }, Names(400f));
                // In a narrow row the icon follows the name.
                Assert.Equal(new[] { "Axe\u00A0*** ", "Club" }, Names(100f));
            }
            finally
            {
                if (!defined) MagicItemEffectDefinitions.AllDefinitions.Remove("FreeBuild");
                Object.Destroy(panelObject);
                Object.Destroy(prefab);
            }
        }
    }
}
