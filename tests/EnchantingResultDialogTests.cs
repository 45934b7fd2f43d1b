/*
 * Checks how closing input is shared between the enchanting table and its craft result dialog.
 * Escape with the dialog showing hides only the dialog, and a later frame's Escape closes the
 * table root. The dialog's outside-click button hides the dialog and keeps an Escape in the same
 * frame from closing the table.
 */
using EpicLoot_UnityLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingResultDialogTests
    {
        [Fact]
        public void CloseInputAndOutsideClickCloseTheResultDialogBeforeTheTable()
        {
            _ = StartedPlugin.Plugin;
            EnchantingTableUI previous = EnchantingTableUI.instance;
            GameObject tableObject = new GameObject("ResultDialogTable"), root = new GameObject("Root"), source = new GameObject("ResultDialogSource");
            try
            {
                root.transform.SetParent(tableObject.transform);
                EnchantingTableUI table = tableObject.AddComponent<EnchantingTableUI>();
                table.Root = root;
                table.TabHandler = new GameObject("Tabs", typeof(RectTransform)).AddComponent<TabHandler>();
                table.TabHandler.transform.SetParent(tableObject.transform);
                table.Setup(source.AddComponent<EnchantingTable>());
                CraftSuccessDialog Result()
                {
                    CraftSuccessDialog dialog = CraftSuccessDialog.Create(table.transform);
                    dialog.Show(new ItemDrop.ItemData());
                    return dialog;
                }
                // Escape with the result shown closes only the result.
                CraftSuccessDialog first = Result();
                // Escape is marked pressed through Input.Pressed before the table's Update reads
                // input.
                Input.Pressed.Add(KeyCode.Escape);
                table.Update();
                Assert.False(first.gameObject.activeSelf);
                Assert.True(root.activeSelf);
                // With no result shown, the next frame's Escape closes the table.
                Frames.Step();
                Assert.False(root.activeSelf);
                // A click beside the result closes it, and an Escape in that frame leaves the table open.
                table.Setup(table.SourceTable);
                CraftSuccessDialog second = Result();
                // The dialog holds a button named ProgressionFixOutsideClick; invoking its onClick
                // is the click beside the dialog.
                second.transform.Find("ProgressionFixOutsideClick").GetComponent<Button>().onClick.Invoke();
                Assert.False(second.gameObject.activeSelf);
                Input.Pressed.Add(KeyCode.Escape);
                table.Update();
                Assert.True(root.activeSelf);
            }
            finally
            {
                // Removing Escape and restoring EnchantingTableUI.instance keep the pressed key
                // and this table out of other tests.
                Input.Pressed.Remove(KeyCode.Escape);
                Object.Destroy(tableObject);
                Object.Destroy(source);
                EnchantingTableUI.instance = previous;
            }
        }
    }
}
