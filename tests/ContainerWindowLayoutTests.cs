/*
 * Checks that the container panel grows to fit a chest bigger than 8 by 4 while the window is
 * shown, and returns to its base size on Hide. A minimal InventoryGui is wired under an inactive
 * screen. Open then shows chests of a given size and reads back panel.sizeDelta.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ContainerWindowLayoutTests
    {
        [Fact]
        public void ABigChestGrowsTheContainerPanelUntilTheWindowCloses()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, InventoryGui shown) = (ZDOMan.instance, InventoryGui.instance);
            GameObject cell = new GameObject("LayoutCell"), screen = new GameObject("LayoutScreen");
            // Every object created here, including each chest Open makes, goes in this list so
            // that finally can destroy them all.
            List<GameObject> made = new List<GameObject> { cell, screen };
            try
            {
                new ZDOMan(64);
                cell.AddComponent<RectTransform>();
                InventoryElement element = cell.AddComponent<InventoryElement>();
                (element.m_icon, element.m_amount, element.m_durability, element.m_queued) = (Ui.Child<Image>(cell, "icon"), Ui.Child<TextMeshProUGUI>(cell, "amount"), Ui.Child<GuiBar>(cell, "durability"), Ui.Child<Image>(cell, "queued"));
                screen.AddComponent<RectTransform>();
                // The screen stays inactive while the parts are wired, so InventoryGui wakes with
                // its container and grids already set.
                screen.SetActive(false);
                RectTransform panel = Ui.Child<RectTransform>(screen, "Container");
                // The base size is 600 by 400, and the grid inside it is 560 by 280.
                panel.sizeDelta = new Vector2(600f, 400f);
                InventoryGrid grid = Ui.Child<InventoryGrid>(panel.gameObject, "ContainerGrid");
                ((RectTransform)grid.transform).sizeDelta = new Vector2(560f, 280f);
                (grid.m_elementPrefab, grid.m_gridRoot) = (cell, Ui.Child<RectTransform>(grid.gameObject, "Root"));
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                InventoryGrid bag = Ui.Child<InventoryGrid>(screen, "PlayerGrid");
                (bag.m_elementPrefab, bag.m_gridRoot) = (cell, Ui.Child<RectTransform>(bag.gameObject, "Root"));
                (gui.m_container, gui.m_containerGrid, gui.m_playerGrid) = (panel, grid, bag);
                screen.SetActive(true);
                // Open keeps the chest inactive until its size is set, so the Container wakes with
                // those dimensions. It then shows the chest, refreshes the grid and returns the
                // panel size.
                Vector2 Open(int width, int height)
                {
                    GameObject chest = new GameObject("piece_chest", typeof(ZNetView));
                    made.Add(chest);
                    chest.SetActive(false);
                    Container box = chest.AddComponent<Container>();
                    (box.m_width, box.m_height) = (width, height);
                    chest.SetActive(true);
                    gui.Show(box);
                    grid.UpdateInventory(box.GetInventory(), null, null);
                    return panel.sizeDelta;
                }
                // A 10 by 5 chest needs two more columns and one more row of 70.
                Assert.Equal(new Vector2(740f, 470f), Open(10, 5));
                // One cell for each of the 10 × 5 slots.
                Assert.Equal(50, grid.transform.Find("Root").childCount);
                // Closing the window puts the panel back; a vanilla-sized chest leaves it alone.
                gui.Hide();
                Assert.Equal(new Vector2(600f, 400f), panel.sizeDelta);
                // An 8 by 4 chest opens at the base 600 by 400.
                Assert.Equal(new Vector2(600f, 400f), Open(8, 4));
            }
            finally
            {
                foreach (GameObject gone in made)
                    Object.Destroy(gone);
                (ZDOMan.instance, InventoryGui.instance) = (objects, shown);
            }
        }
    }
}
