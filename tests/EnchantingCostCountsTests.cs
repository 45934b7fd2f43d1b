/*
 * Tests the count text on an enchanting cost row. With too few items it reads available / required
 * in red. With enough, it shows a shortened held amount with no colour, and the tooltip gains the
 * full numbers. The second test shows the count taking the inventory grid's font a frame after
 * RuneIconLabels gets a font template. Each test puts its own player in Player.m_localPlayer and
 * restores the old one at the end.
 */
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingCostCountsTests
    {
        [Fact]
        public void CostRowShowsAvailableOverRequiredRedWhenShort()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject row = new GameObject("CostRow"), count = new GameObject("CostCount");
            // With CheckPlayerInventory set, the held amount comes from Player.m_localPlayer's
            // inventory, so this player takes that slot with its own 8×4 inventory.
            Player player = new GameObject("CostPlayer").AddComponent<Player>();
            try
            {
                count.AddComponent<RectTransform>();
                // The count object starts inactive, so the text checks below hold for a hidden
                // count too.
                count.SetActive(false);
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                // The dust held is 3 for now and 12000 later; its max stack of 50000 leaves room
                // for the larger amount.
                ItemDrop.ItemData dust = new ItemDrop.ItemData { m_stack = 3 };
                (dust.m_shared.m_name, dust.m_shared.m_maxStackSize) = ("$item_dustmagic", 50000);
                player.m_inventory.GetAllItems().Add(dust);
                MultiSelectItemListElement element = row.AddComponent<MultiSelectItemListElement>();
                (element.ReadOnly, element.CheckPlayerInventory, element.ItemTotalQuantity) = (true, true, count.AddComponent<TextMeshProUGUI>());
                element.Tooltip = row.AddComponent<UITooltip>();
                // A clone of the dust matches it by name, and the clone's own stack is the
                // required amount.
                ItemDrop.ItemData cost = dust.Clone();
                cost.m_stack = 5;
                element.SetItem(new InventoryItemListElement { Item = cost });
                Assert.Equal("<color=red>3 / 5</color>", element.ItemTotalQuantity.text);
                dust.m_stack = 12000;
                cost.m_stack = 1500;
                element.Refresh();
                // 12000 held covers 1500 needed, so the text is uncoloured, the held amount
                // shortens to 12k and the spaces around the slash go.
                Assert.Equal("12k/1500", element.ItemTotalQuantity.text);
                // The tooltip ends with both amounts unshortened, after a blank line.
                Assert.EndsWith("\n\nAvailable / required: 12000 / 1500", element.Tooltip.m_text);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { row, count, player.gameObject }) Object.Destroy(gameObject);
                Player.m_localPlayer = local;
            }
        }

        [Fact]
        public void CostCountWaitsForTheInventoryFontBeforeItIsStyled()
        {
            _ = StartedPlugin.Plugin;
            // FontTemplate is a non-public static, reached by reflection; its value is kept so
            // finally can restore it.
            System.Reflection.PropertyInfo fontTemplate = typeof(RuneIconLabels).GetProperty("FontTemplate", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            object template = fontTemplate.GetValue(null);
            Player local = Player.m_localPlayer;
            GameObject row = new GameObject("CostRow"), count = new GameObject("CostCount"), amount = new GameObject("GridAmount");
            Player player = new GameObject("CostPlayer").AddComponent<Player>();
            try
            {
                // With no template, the count is written but not yet styled.
                fontTemplate.SetValue(null, null);
                count.AddComponent<RectTransform>();
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                MultiSelectItemListElement element = row.AddComponent<MultiSelectItemListElement>();
                (element.ReadOnly, element.CheckPlayerInventory, element.ItemTotalQuantity) = (true, true, count.AddComponent<TextMeshProUGUI>());
                element.Tooltip = row.AddComponent<UITooltip>();
                ItemDrop.ItemData cost = new ItemDrop.ItemData { m_stack = 5 };
                cost.m_shared.m_name = "$item_dustmagic";
                element.SetItem(new InventoryItemListElement { Item = cost });
                Assert.Equal("<color=red>0 / 5</color>", element.ItemTotalQuantity.text);
                TextMeshProUGUI gridAmount = amount.AddComponent<TextMeshProUGUI>();
                gridAmount.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                // Once the template holds a grid label with its own font asset, one frame step
                // lets the count take that same font object, which Assert.Same checks.
                fontTemplate.SetValue(null, gridAmount);
                Frames.Step();
                Assert.Same(gridAmount.font, element.ItemTotalQuantity.font);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { row, count, amount, player.gameObject }) Object.Destroy(gameObject);
                Player.m_localPlayer = local;
                fontTemplate.SetValue(null, template);
            }
        }
    }
}
