/*
 * Checks that AAACraft.CalculateMaxCraftAmount counts how many times the selected recipe can be
 * paid for from the player's inventory. The recipe needs 2 wood and an idol marked as an upgrader
 * resource. With no upgrader in use the idol is expected to cost nothing, so the limit comes from
 * wood alone.
 */
using AzuAntiArthriticCrafting.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftingMaxAmountTests
    {
        [Fact]
        public void MaxCountsWhatTheRecipeCostsHere()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui previous, Player local) = (InventoryGui.instance, Player.m_localPlayer);
            GameObject screen = new GameObject("MaxScreen");
            Player player = new GameObject("MaxCrafter").AddComponent<Player>();
            try
            {
                screen.AddComponent<Animator>();
                InventoryGui gui = screen.AddComponent<InventoryGui>();
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                // Each material is parented to the screen so the Destroy in finally removes them
                // all; a stack size of 50 keeps 9 wood in one stack.
                ItemDrop Material(string name)
                {
                    ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
                    drop.transform.SetParent(screen.transform);
                    (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize) = ("$item_" + name, 50);
                    return drop;
                }
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                (recipe.m_item, recipe.m_amount) = (Material("maxclub"), 1);
                recipe.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = Material("maxwood"), m_amount = 2 },
                    new Piece.Requirement { m_resItem = Material("maxidol"), m_amount = 1, m_upgraderResource = true },
                };
                // The recipe is also made the GUI's selection, as it would be once a player picks
                // it.
                Traverse.Create(gui).Field("m_selectedRecipe").SetValue(new InventoryGui.RecipeDataPair(recipe, null));
                // Cloned from the prefab's item data so the player holds its own wood item rather
                // than the prefab's.
                ItemDrop.ItemData wood = recipe.m_resources[0].m_resItem.m_itemData.Clone();
                wood.m_stack = 5;
                player.m_inventory.AddItem(wood);
                // Away from an upgrader the idol costs nothing: 5 wood make 2 clubs, 9 make 4.
                Assert.Equal(2, AAACraft.CalculateMaxCraftAmount(recipe));
                // Raising the stack of the item already added changes what the player holds
                // without a second AddItem.
                wood.m_stack = 9;
                Assert.Equal(4, AAACraft.CalculateMaxCraftAmount(recipe));
            }
            finally
            {
                Object.Destroy(screen);
                Object.Destroy(player.gameObject);
                (InventoryGui.instance, Player.m_localPlayer) = (previous, local);
            }
        }
    }
}
