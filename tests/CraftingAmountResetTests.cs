/*
 * Checks that AAACraft's batch amount is reset to 1 when the inventory closes or when a different
 * recipe is picked mid-craft, and kept when the same recipe is picked again. The test shows a
 * hand-built InventoryGui and drives its private UpdateRecipeList and SetRecipe through Traverse.
 * The shared amount, input field and GUI instance are restored at the end.
 */
using System.Collections.Generic;
using AzuAntiArthriticCrafting.Patches;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingAmountResetTests
    {
        [Fact]
        public void ClosingOrChoosingAnotherRecipeEndsTheBatch()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui previous, int amount, TMP_InputField box) = (InventoryGui.instance, AAACraft.amount, AAACraft.inputAmount);
            GameObject screen = new GameObject("BatchScreen");
            try
            {
                screen.SetActive(false);
                screen.AddComponent<Animator>();
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                gui.m_craftCancelButton = new GameObject("Cancel").AddComponent<Button>();
                gui.m_craftCancelButton.transform.SetParent(screen.transform);
                screen.SetActive(true);
                // Installed as AAACraft.inputAmount after activation, so both the number and the
                // typed text can be checked.
                AAACraft.inputAmount = screen.AddComponent<TMP_InputField>();
                gui.Show(null);
                // Closing the inventory with an amount of 5 typed sets it back to 1.
                (AAACraft.amount, AAACraft.inputAmount.text) = (5, "5");
                gui.Hide();
                Assert.Equal((1, "1"), (AAACraft.amount, AAACraft.inputAmount.text));

                // The item objects are parented under the screen, so the single Destroy in finally
                // removes them too.
                Recipe Recipe(string name)
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.m_item = new GameObject(name).AddComponent<ItemDrop>();
                    recipe.m_item.transform.SetParent(screen.transform);
                    return recipe;
                }
                Traverse ui = Traverse.Create(gui);
                ui.Method("UpdateRecipeList", new List<Recipe> { Recipe("Club"), Recipe("Torch") }).GetValue();
                // Index 0 selects Club; OnCraftPressed then starts crafting it, and an amount of 3
                // stands for a batch in progress.
                ui.Method("SetRecipe", 0, false).GetValue();
                gui.OnCraftPressed();
                AAACraft.amount = 3;
                // Picking the recipe being crafted keeps the batch running.
                ui.Method("SetRecipe", 0, false).GetValue();
                // A craft timer of 0 means the craft started by OnCraftPressed is still running.
                Assert.Equal((0f, 3), (ui.Field("m_craftTimer").GetValue<float>(), AAACraft.amount));
                // Picking another recipe cancels the craft and the batch.
                AAACraft.InventoryGui_UpdateRecipe_AAACraft.queueNextCraft = true;
                // The queued-next-craft flag set just above is expected to be cleared along with
                // the craft.
                ui.Method("SetRecipe", 1, false).GetValue();
                // A timer of -1 means the craft was cancelled.
                Assert.Equal((-1f, 1, false), (ui.Field("m_craftTimer").GetValue<float>(), AAACraft.amount, AAACraft.InventoryGui_UpdateRecipe_AAACraft.queueNextCraft));
            }
            finally
            {
                // Destroying the screen also removes the cancel button and both recipe items
                // parented to it.
                Object.Destroy(screen);
                (InventoryGui.instance, AAACraft.amount, AAACraft.inputAmount) = (previous, amount, box);
            }
        }
    }
}
