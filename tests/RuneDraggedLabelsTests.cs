/*
 * Checks the icon that follows the cursor while an item is dragged. For a rune it carries a badge
 * with the rune's code and the dragged count, and the plain count text is hidden. For another item
 * no code shows and the count stays. The test wires a cell prefab, a drag prefab, an InventoryGrid
 * and an InventoryGui on an inactive object, draws the bag once, then picks items through the
 * grid's selection callback and runs the private drag update by reflection. InventoryGui.instance
 * is saved and restored.
 */
using EpicLoot;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneDraggedLabelsTests
    {
        [Fact]
        public void ADraggedRuneShowsItsCodeAndTheDraggedCount()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["RuneDragTest"] = new MagicItemEffectDefinition { Type = "RuneDragTest", DisplayText = "+{0}% Physical Damage" };
            InventoryGui shown = InventoryGui.instance;
            GameObject cell = new GameObject("DragCell"), drag = new GameObject("DragIcon"), screen = new GameObject("DragScreen");
            try
            {
                // The inventory grid, drawn once, gives the count font.
                cell.AddComponent<RectTransform>();
                InventoryElement element = cell.AddComponent<InventoryElement>();
                (element.m_icon, element.m_amount, element.m_durability) = (Ui.Child<Image>(cell, "icon"), Ui.Child<TextMeshProUGUI>(cell, "amount"), Ui.Child<GuiBar>(cell, "durability"));
                // The screen stays inactive while its components and fields are assigned, so their
                // Awake methods run only after activation, when the grid and drag prefab are
                // already set.
                screen.SetActive(false);
                InventoryGrid grid = screen.AddComponent<InventoryGrid>();
                (grid.m_elementPrefab, grid.m_gridRoot) = (cell, Ui.Child<RectTransform>(screen, "root"));
                Inventory bag = new Inventory("bag", null, 2, 1);
                ItemDrop.ItemData rune = new ItemDrop.ItemData { m_stack = 3 };
                (rune.m_shared.m_name, rune.m_shared.m_itemType, rune.m_shared.m_ammoType, rune.m_shared.m_maxStackSize) = ("$mod_epicloot_etched_rune RuneDragTest", ItemDrop.ItemData.ItemType.Tool, "Epic|Runestone", 10);
                rune.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect("RuneDragTest", 10) } });
                ItemDrop.ItemData wood = new ItemDrop.ItemData { m_stack = 5, m_gridPos = new Vector2i(1, 0) };
                bag.GetAllItems().Add(rune);
                bag.GetAllItems().Add(wood);
                drag.AddComponent<RectTransform>();
                Ui.Child<Image>(drag, "icon");
                Ui.Child<TextMeshProUGUI>(drag, "amount");
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                (gui.m_playerGrid, gui.m_dragItemPrefab) = (grid, drag);
                screen.SetActive(true);
                // Drawing the grid once provides the count font that the badges use.
                grid.UpdateInventory(bag, null, null);
                Transform Dragged(ItemDrop.ItemData item)
                {
                    // Calls the grid's selection callback as a plain click on the item's cell,
                    // which picks the item up.
                    grid.m_onSelected(grid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
                    // UpdateItemDrag is private, so reflection calls it to create the drag icon
                    // under the screen.
                    AccessTools.Method(typeof(InventoryGui), "UpdateItemDrag").Invoke(gui, null);
                    return screen.transform.Find("DragIcon(Clone)");
                }
                Transform picked = Dragged(rune);
                // PD from Physical Damage, then the held stack of 3 on the next line.
                Assert.EndsWith("PD</color>\n3", picked.Find("icon").GetComponent<RuneIconBadge>().Label.text);
                Assert.False(picked.Find("amount").GetComponent<TMP_Text>().enabled);
                // Put down, then another item picked: no code on it.
                grid.m_onSelected(grid, null, new Vector2i(0, 0), InventoryGrid.Modifier.Select);
                picked = Dragged(wood);
                RuneIconBadge badge = picked.Find("icon").GetComponent<RuneIconBadge>();
                // Either no badge at all, or a badge whose label is inactive, passes.
                Assert.True(badge == null || !badge.Label.gameObject.activeSelf);
                // Without a rune, the wood's count of 5 shows as plain text.
                Assert.Equal("5", picked.Find("amount").GetComponent<TMP_Text>().text);
            }
            finally
            {
                foreach (GameObject gone in new[] { cell, drag, screen })
                    Object.Destroy(gone);
                MagicItemEffectDefinitions.AllDefinitions.Remove("RuneDragTest");
                // Restores the global instance that the test's InventoryGui may have replaced.
                InventoryGui.instance = shown;
            }
        }
    }
}
