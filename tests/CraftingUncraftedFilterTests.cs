/*
 * Checks the UncraftedOnly button that the favoriting code places in its right filter row. Under
 * the CraftingHistory gated mode, two recipes are fed to the GUI's private UpdateRecipeList
 * through Harmony's Traverse, and the size of the private m_availableRecipes list shows what
 * passed the filter. Each click toggles the filter, and the Glow child marks it as on.
 * InventoryGui.instance and the gated mode are global, so both are saved first and restored at the
 * end.
 */
using System.Collections;
using System.Collections.Generic;
using AzuAntiArthriticCrafting.RecipeTracking.Favoriting;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingUncraftedFilterTests
    {
        [Fact]
        public void TheUncraftedButtonListsOnlyTrackedRecipesNotYetMade()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui previous, GatedItemTypeMode mode) = (InventoryGui.instance, EpicLoot.EpicLoot.GatedItemTypeMode);
            GameObject screen = new GameObject("UncraftedScreen");
            try
            {
                // The filter is exercised under CraftingHistory mode; this mode is a static shared
                // with other tests, hence the restore in the finally block.
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                screen.AddComponent<Animator>();
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                Recipe Recipe(string name, ItemDrop.ItemData.ItemType type)
                {
                    Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.m_item = new GameObject(name).AddComponent<ItemDrop>();
                    recipe.m_item.m_itemData.m_shared.m_itemType = type;
                    // Parenting each item under the screen lets the single Destroy in the finally
                    // block remove the items along with it.
                    recipe.m_item.transform.SetParent(screen.transform);
                    return recipe;
                }
                List<Recipe> recipes = new List<Recipe> { Recipe("UncraftedSword", ItemDrop.ItemData.ItemType.OneHandedWeapon), Recipe("UncraftedRope", ItemDrop.ItemData.ItemType.Material) };
                int Listed()
                {
                    Traverse.Create(gui).Method("UpdateRecipeList", recipes).GetValue();
                    return Traverse.Create(gui).Field("m_availableRecipes").GetValue<IList>().Count;
                }
                gui.Show(null);
                // The button is looked up by name after Show, in the row held by
                // FavoriteManager._rightFilterRow.
                Button uncrafted = FavoriteManager._rightFilterRow.Find("UncraftedOnly").GetComponent<Button>();
                // Off, both recipes are listed; on, only the sword, which the character never made.
                Assert.Equal(2, Listed());
                uncrafted.onClick.Invoke();
                // Only the one-handed sword remains. The Material rope is dropped although it was
                // never made either, so the item type decides what counts as tracked here.
                Assert.Equal(1, Listed());
                Assert.True(uncrafted.transform.Find("Glow").gameObject.activeSelf);
                // A second click turns the filter off again, and both recipes come back.
                uncrafted.onClick.Invoke();
                Assert.Equal(2, Listed());
            }
            finally
            {
                Object.Destroy(screen);
                (InventoryGui.instance, EpicLoot.EpicLoot.GatedItemTypeMode) = (previous, mode);
            }
        }
    }
}
