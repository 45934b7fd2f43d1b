/*
 * Checks that in the inventory grid only a rune with a single effect hides its count and gets a
 * badge. A rune given a second effect and an ordinary item keep their counts, and the wood shows
 * its stack against its limit.
 */
using EpicLoot;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneInventoryLabelsTests
    {
        [Fact]
        public void SingleEffectRunesHideTheirCountAndWearABadge()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["GridRuneTest"] = new MagicItemEffectDefinition { Type = "GridRuneTest", DisplayText = "+{0}% Frost Damage" };
            Inventory inventory = new Inventory("Inventory", null, 8, 4);
            GameObject grid = null;
            try
            {
                // The three items sit at columns 0, 1 and 2, matching the grid children read
                // below.
                ItemDrop.ItemData rune = RuneIcons.Rune("GridRuneTest", 4), twin = RuneIcons.Rune("GridRuneTest", 3, 1), wood = new ItemDrop.ItemData { m_stack = 7, m_gridPos = new Vector2i(2, 0) };
                // twin gets a second effect by reading its magic item, adding an effect and saving
                // it back.
                MagicItem both = twin.GetMagicItem();
                both.Effects.Add(new MagicItemEffect("GridRuneTest", 5));
                twin.SaveMagicItem(both);
                wood.m_shared.m_maxStackSize = 50;
                inventory.GetAllItems().Add(rune);
                inventory.GetAllItems().Add(twin);
                inventory.GetAllItems().Add(wood);

                grid = RuneIcons.DrawInventory(inventory);

                Transform root = grid.GetComponent<InventoryGrid>().m_gridRoot;
                InventoryElement first = root.GetChild(0).GetComponent<InventoryElement>(), second = root.GetChild(1).GetComponent<InventoryElement>(), third = root.GetChild(2).GetComponent<InventoryElement>();
                Assert.False(first.m_amount.enabled);
                Assert.NotNull(first.m_icon.GetComponent<RuneIconBadge>());
                // The two-effect rune keeps its count text.
                Assert.True(second.m_amount.enabled);
                Assert.True(third.m_amount.enabled);
                // A stack of 7 against a limit of 50 shows as 7/50.
                Assert.Equal("7/50", third.m_amount.text);
                // The wood gets no badge component at all.
                Assert.Null(third.m_icon.GetComponent<RuneIconBadge>());
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("GridRuneTest");
                if (grid) Object.Destroy(grid);
            }
        }
    }
}
