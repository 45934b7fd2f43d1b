/*
 * Checks that an InventoryGrid raises an inventory's stack sizes by the stack-size multiplier only
 * once per ObjectDB, and does not hold on to inventories it has stopped showing. One grid is built
 * from bare UI objects and made to show bags built by the Bag function. Changing the multiplier
 * alone must leave a shown bag untouched; adding a new ObjectDB must patch it again from its base
 * size. Last, a second bag is shown and then replaced, and a weak reference tells whether garbage
 * collection freed it. The multiplier and ObjectDB.instance are restored in the finally block.
 */
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class StackInventoryLifetimeTests
    {
        [Fact]
        public void AGridPatchesEachInventoryOnceWithoutKeepingItAlive()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            float multiplier = ItemStacksItemWeights.ItemStacksItemWeights.stackSizeMultiplier.Value;
            GameObject screen = new GameObject("StackGrid"), world = new GameObject("StackWorld"), cell = new GameObject("StackCell");
            try
            {
                cell.AddComponent<RectTransform>();
                InventoryElement element = cell.AddComponent<InventoryElement>();
                (element.m_icon, element.m_amount, element.m_durability, element.m_queued) = (Ui.Child<Image>(cell, "icon"), Ui.Child<TextMeshProUGUI>(cell, "amount"), Ui.Child<GuiBar>(cell, "durability"), Ui.Child<Image>(cell, "queued"));
                InventoryGrid grid = screen.AddComponent<InventoryGrid>();
                (grid.m_elementPrefab, grid.m_gridRoot) = (cell, Ui.Child<RectTransform>(screen, "Root"));
                // Makes a 4 by 2 inventory holding one stone whose stack limit starts at 50, and
                // hands the stone back so its limit can be checked.
                Inventory Bag(out ItemDrop.ItemData stone)
                {
                    Inventory bag = new Inventory("StackBag", null, 4, 2);
                    bag.AddItem(stone = new ItemDrop.ItemData { m_stack = 1, m_shared = { m_name = "$item_stackstone", m_maxStackSize = 50 } });
                    return bag;
                }
                // Shown at twice the stack size, the bag keeps it when the setting changes: it is patched once.
                ItemStacksItemWeights.ItemStacksItemWeights.stackSizeMultiplier.Value = 2f;
                Inventory bag = Bag(out ItemDrop.ItemData stone);
                grid.UpdateInventory(bag, null, null);
                // 50 × 2 = 100.
                Assert.Equal(100, stone.m_shared.m_maxStackSize);
                ItemStacksItemWeights.ItemStacksItemWeights.stackSizeMultiplier.Value = 3f;
                grid.UpdateInventory(bag, null, null);
                // Still 100 at a multiplier of 3; had it been patched again it would have grown
                // further.
                Assert.Equal(100, stone.m_shared.m_maxStackSize);
                // A new object database starts over: the bag is patched again.
                world.AddComponent<ObjectDB>();
                grid.UpdateInventory(bag, null, null);
                // 50 × 3 = 150: the new patch starts from the base size of 50, not from the 100
                // already applied.
                Assert.Equal(150, stone.m_shared.m_maxStackSize);
                // A bag no longer shown anywhere can be collected.
                WeakReference gone = Shown(grid, Bag);
                // Showing the first bag again replaces the second one in the grid.
                grid.UpdateInventory(bag, null, null);
                GC.Collect();
                // Waiting for finalizers after the collection lets the weak reference be checked
                // against a finished collection.
                GC.WaitForPendingFinalizers();
                Assert.False(gone.IsAlive);
            }
            finally
            {
                ItemStacksItemWeights.ItemStacksItemWeights.stackSizeMultiplier.Value = multiplier;
                ObjectDB.instance = objects;
                foreach (GameObject gone in new[] { screen, world, cell }) Object.Destroy(gone);
            }
        }

        /// <summary>
        /// Func cannot take an out parameter, so Bag is passed to Shown as this delegate.
        /// </summary>
        private delegate Inventory Maker(out ItemDrop.ItemData item);

        /// <summary>
        /// Without inlining, the bag created here lives only in this call's frame and cannot be
        /// kept alive by the test method's locals.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference Shown(InventoryGrid grid, Maker make)
        {
            Inventory other = make(out _);
            grid.UpdateInventory(other, null, null);
            return new WeakReference(other);
        }
    }
}
