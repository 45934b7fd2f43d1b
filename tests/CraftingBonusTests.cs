/*
 * Checks that each crafting bonus adds one more full recipe yield, and that crafting the same
 * recipe twice leaves SequentialSkillBonus.streak at 0. An InventoryGui and ObjectDB share one
 * screen that stays inactive while they are set up. A costless arrow recipe is selected through
 * Traverse, and Craft runs one finished craft with a chosen bonus amount. The GUI, database and
 * local player are restored afterwards.
 */
using System.Collections.Generic;
using AzuAntiArthriticCrafting.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingBonusTests
    {
        [Fact]
        public void EachBonusAddsAWholeCraftAndNoStreakBuilds()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui previousGui, ObjectDB previousDb, Player local) = (InventoryGui.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject screen = new GameObject("BonusScreen"), arrow = new GameObject("BonusArrow");
            Player player = new GameObject("BonusCrafter").AddComponent<Player>();
            try
            {
                ItemDrop drop = arrow.AddComponent<ItemDrop>();
                (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize) = ("$item_bonusarrow", 100);
                screen.SetActive(false);
                // The arrow prefab is listed before activation, so ObjectDB starts with it.
                screen.AddComponent<ObjectDB>().m_items.Add(arrow);
                screen.AddComponent<Animator>();
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                screen.SetActive(true);
                (player.m_inventory, Player.m_localPlayer, gui.m_craftBonusChance) = (new Inventory("Inventory", null, 8, 4), player, 1f);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                (recipe.m_item, recipe.m_amount, recipe.m_resources) = (drop, 3, new Piece.Requirement[0]);
                Traverse ui = Traverse.Create(gui);
                ui.Method("UpdateRecipeList", new List<Recipe> { recipe }).GetValue();
                ui.Method("SetRecipe", 0, false).GetValue();
                int Craft(int bonus)
                {
                    gui.m_craftBonusAmount = bonus;
                    int before = player.m_inventory.CountItems("$item_bonusarrow");
                    gui.OnCraftPressed();
                    // Passing the full craft duration as elapsed time lets one UpdateRecipe call
                    // finish the craft started just above.
                    gui.UpdateRecipe(player, gui.m_craftDuration);
                    // The gain is a difference, so arrows left from the first craft do not count
                    // toward the second.
                    return player.m_inventory.CountItems("$item_bonusarrow") - before;
                }
                // A recipe yielding 3 gives 3 more per bonus: 3 + 3, then 3 + 2 x 3.
                Assert.Equal(6, Craft(1));
                Assert.Equal(9, Craft(2));
                // Crafting the same recipe again built no streak.
                Assert.Equal(0, SequentialSkillBonus.streak);
            }
            finally
            {
                foreach (GameObject gone in new[] { screen, arrow, player.gameObject })
                    Object.Destroy(gone);
                (InventoryGui.instance, ObjectDB.instance, Player.m_localPlayer) = (previousGui, previousDb, local);
            }
        }
    }
}
