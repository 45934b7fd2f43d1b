/*
 * Builds a minimal inventory screen with a two-cell chest holding a bronze sword and a wooden
 * shield. Words are typed into the chest search field, and each cell's look is read back. A match
 * keeps alpha 1 and shows its ProgressionFixChestSearchMatch child, and a miss is dimmed to 0.25
 * without it. Letter case is ignored, and an empty field restores both cells. Each typing runs the
 * grid update again and fetches the cell list anew.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestSearchTests
    {
        [Fact]
        public void TypedWordsDimTheChestItemsThatMissThemAndOutlineTheOthers()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, InventoryGui shown) = (ZDOMan.instance, InventoryGui.instance);
            GameObject cell = new GameObject("SearchCell"), screen = new GameObject("SearchScreen"), chest = null;
            try
            {
                new ZDOMan(64);
                cell.AddComponent<RectTransform>();
                InventoryElement element = cell.AddComponent<InventoryElement>();
                (element.m_icon, element.m_amount, element.m_durability, element.m_queued) = (Ui.Child<Image>(cell, "icon"), Ui.Child<TextMeshProUGUI>(cell, "amount"), Ui.Child<GuiBar>(cell, "durability"), Ui.Child<Image>(cell, "queued"));
                screen.AddComponent<RectTransform>();
                // The screen stays inactive while its parts and the InventoryGui are added, so
                // Awake runs only at SetActive(true), once everything is wired.
                screen.SetActive(false);
                RectTransform panel = Ui.Child<RectTransform>(screen, "Container");
                InventoryGrid grid = Ui.Child<InventoryGrid>(panel.gameObject, "ContainerGrid");
                (grid.m_elementPrefab, grid.m_gridRoot) = (cell, Ui.Child<RectTransform>(grid.gameObject, "Root"));
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                InventoryGrid bag = Ui.Child<InventoryGrid>(screen, "PlayerGrid");
                (bag.m_elementPrefab, bag.m_gridRoot) = (cell, Ui.Child<RectTransform>(bag.gameObject, "Root"));
                (gui.m_container, gui.m_containerGrid, gui.m_playerGrid, gui.m_takeAllButton) = (panel, grid, bag, Ui.Child<Button>(screen, "TakeAll"));
                Ui.Child<TextMeshProUGUI>(gui.m_takeAllButton.gameObject, "Text");
                screen.SetActive(true);
                chest = new GameObject("piece_chest", typeof(ZNetView));
                // The chest is inactive while its size is set to 2 by 1, so Container's Awake runs
                // with that size.
                chest.SetActive(false);
                Container box = chest.AddComponent<Container>();
                (box.m_width, box.m_height) = (2, 1);
                chest.SetActive(true);
                foreach (string name in new[] { "Bronze sword", "Wooden shield" })
                    box.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = 1 } });
                gui.Show(box);
                // Cells are read with inactive ones included. A cell without a CanvasGroup counts
                // as alpha 1, and one without the match child counts as not outlined, so an
                // untouched cell reads as (1, false).
                List<InventoryElement> cells = grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true).ToList();
                (float, bool) Look(int index) => (cells[index].GetComponent<CanvasGroup>()?.alpha ?? 1f,
                    cells[index].transform.Find("ProgressionFixChestSearchMatch")?.gameObject.activeSelf ?? false);
                // Sets the text, runs the grid update and gathers the cells again, because the
                // list taken before the update may no longer match the grid.
                void Type(string text)
                {
                    // ChestSearch.Field is static, so the finally block clears its text for later
                    // runs.
                    ChestSearch.Field.text = text;
                    grid.UpdateInventory(box.GetInventory(), null, null);
                    cells = grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true).ToList();
                }
                // "SWORD" keeps the sword lit and outlined and dims the shield; "shield" turns it round.
                Type("SWORD");
                // Cell 0 holds the sword and cell 1 the shield, in the order they were added.
                Assert.Equal(((1f, true), (0.25f, false)), (Look(0), Look(1)));
                Type("shield");
                Assert.Equal(((0.25f, false), (1f, true)), (Look(0), Look(1)));
                // An emptied field shows every item again.
                Type("");
                Assert.Equal(((1f, false), (1f, false)), (Look(0), Look(1)));
            }
            finally
            {
                if (ChestSearch.Field) ChestSearch.Field.text = "";
                foreach (GameObject gone in new[] { cell, screen, chest })
                    Object.Destroy(gone);
                (ZDOMan.instance, InventoryGui.instance) = (objects, shown);
            }
        }
    }
}
