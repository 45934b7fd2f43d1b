/*
 * Checks that rows of the enchanting screen's multi-select item list put the rune code badge on a
 * rune's icon and no badge on any other item. An inventory grid is drawn first. Then a rune row
 * and a plain-item row are filled through SetItem and their icons are inspected.
 */
using EpicLoot;
using EpicLoot_UnityLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneEnchantingLabelsTests
    {
        [Fact]
        public void EnchantingListRowsShowTheRuneCodeOnRunesOnly()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["ListRuneTest"] = new MagicItemEffectDefinition { Type = "ListRuneTest", DisplayText = "+{0} Stamina Regen" };
            ItemDrop.ItemData rune = RuneIcons.Rune("ListRuneTest", 3);
            Inventory bag = new Inventory("bag", null, 1, 1);
            bag.GetAllItems().Add(RuneIcons.Rune("ListRuneTest", 1));
            // The grid is drawn before any list row, so a grid count label exists for the rows'
            // badges.
            GameObject grid = RuneIcons.DrawInventory(bag);
            GameObject list = new GameObject("list");
            try
            {
                MultiSelectItemListElement runeRow = list.AddComponent<MultiSelectItemListElement>(), swordRow = new GameObject("sword").AddComponent<MultiSelectItemListElement>();
                // The sword row is parented under the list object, so destroying list also removes
                // it.
                swordRow.transform.SetParent(list.transform);
                runeRow.ItemIcon = RuneIcons.Child<Image>(list, "icon");
                swordRow.ItemIcon = RuneIcons.Child<Image>(swordRow.gameObject, "icon");

                runeRow.SetItem(new InventoryItemListElement { Item = rune });
                swordRow.SetItem(new InventoryItemListElement { Item = new ItemDrop.ItemData() });

                // SR from Stamina Regen; unlike the inventory badges, no count follows the code.
                Assert.EndsWith("SR</color>", runeRow.ItemIcon.GetComponent<RuneIconBadge>().Label.text);
                // A plain ItemData gets no badge component at all.
                Assert.Null(swordRow.ItemIcon.GetComponent<RuneIconBadge>());
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("ListRuneTest");
                Object.Destroy(list);
                Object.Destroy(grid);
            }
        }
    }
}
