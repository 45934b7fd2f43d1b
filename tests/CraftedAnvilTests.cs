/*
 * Checks the crafted-anvil marker shown beside the recipe name in the inventory screen. A
 * hand-built InventoryGui with a player grid and recipe panel is activated. Each time the test
 * changes one condition, Select sets the chosen recipe and runs UpdateRecipe. The marker is
 * expected only for an enchantable item type while the gated mode is CraftingHistory, and it shows
 * the outline sprite and a craft hint. The gated mode, the GUI instance and the local player are
 * restored afterwards.
 */
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftedAnvilTests
    {
        [Fact]
        public void EnchantableRecipesShowAnOutlinedAnvilUntilCrafted()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui shown, Player local, GatedItemTypeMode mode) = (InventoryGui.instance, Player.m_localPlayer, EpicLoot.EpicLoot.GatedItemTypeMode);
            GameObject cell = new GameObject("AnvilCell"), tip = new GameObject("AnvilTip"), screen = new GameObject("AnvilScreen"), sword = new GameObject("AnvilSword");
            try
            {
                // CraftingHistory is the one mode in which the marker is expected to appear.
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                Ui.Child<TextMeshProUGUI>(tip, "Topic");
                cell.AddComponent<RectTransform>();
                cell.AddComponent<UITooltip>().m_tooltipPrefab = tip;
                // The screen stays inactive until its components and fields are in place, so
                // InventoryGui starts up with its grid and recipe name already set.
                screen.SetActive(false);
                InventoryGrid grid = screen.AddComponent<InventoryGrid>();
                grid.m_elementPrefab = cell;
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                (gui.m_playerGrid, gui.m_recipeName) = (grid, Ui.Child<TextMeshProUGUI>(Ui.Child<RectTransform>(screen, "RecipePanel").gameObject, "RecipeName"));
                screen.SetActive(true);
                // The anvil is found as a child named CraftedAnvil of the recipe name's parent,
                // the RecipePanel.
                Image Anvil() => gui.m_recipeName.transform.parent.Find("CraftedAnvil").GetComponent<Image>();
                // The marker already exists but stays hidden before any recipe is selected.
                Assert.False(Anvil().gameObject.activeSelf);
                ItemDrop.ItemData blade = sword.AddComponent<ItemDrop>().m_itemData;
                (blade.m_shared.m_name, blade.m_shared.m_itemType) = ("$anvil_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
                // No local player is in play, and UpdateRecipe is also given a null player.
                Player.m_localPlayer = null;
                void Select(Recipe recipe)
                {
                    // m_selectedRecipe is not public, so it is set through Traverse before
                    // UpdateRecipe redraws the panel.
                    Traverse.Create(gui).Field("m_selectedRecipe").SetValue(new InventoryGui.RecipeDataPair(recipe, null));
                    gui.UpdateRecipe(null, 0f);
                }
                Recipe swordRecipe = ScriptableObject.CreateInstance<Recipe>();
                swordRecipe.m_item = sword.GetComponent<ItemDrop>();
                // A sword not yet crafted: the outlined anvil, with the hint to craft it.
                Select(swordRecipe);
                Assert.True(Anvil().gameObject.activeSelf);
                Assert.Same(CraftedAnvil.OutlineSprite, Anvil().sprite);
                Assert.Equal("Craft once to unlock enchanted drops.", Anvil().GetComponent<UITooltip>().m_text);
                // Material that cannot be enchanted hides it.
                blade.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                Select(swordRecipe);
                Assert.False(Anvil().gameObject.activeSelf);
                // The type is set back so the next case differs only in the gated mode.
                blade.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                // So does a world that does not gate loot by crafting history.
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftableItems;
                Select(swordRecipe);
                Assert.False(Anvil().gameObject.activeSelf);
            }
            finally
            {
                // The global mode is restored first, so a failed assertion cannot leave later
                // tests in CraftingHistory mode.
                EpicLoot.EpicLoot.GatedItemTypeMode = mode;
                foreach (GameObject gone in new[] { cell, tip, screen, sword })
                    Object.Destroy(gone);
                (InventoryGui.instance, Player.m_localPlayer) = (shown, local);
            }
        }
    }
}
