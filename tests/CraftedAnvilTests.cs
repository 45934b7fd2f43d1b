using EpicLoot.GatedItemType;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CraftedAnvilTests
    {
        [Fact]
        public void TrackedRecipesShowAnUncraftedAnvilWhileDropsFollowCraftingHistory()
        {
            _ = StartedPlugin.Plugin;
            (InventoryGui gui, Player local, GatedItemTypeMode mode) = (InventoryGui.instance, Player.m_localPlayer, EpicLoot.EpicLoot.GatedItemTypeMode);
            GameObject screen = new GameObject("AnvilScreen"), element = new GameObject("AnvilElement"), tip = new GameObject("AnvilTooltip"), sword = new GameObject("SwordIron");
            Player player = new GameObject("AnvilPlayer").AddComponent<Player>();
            try
            {
                Player.m_localPlayer = player;
                // The inventory screen as the game's prefab holds it: a player grid whose cells carry the item tooltip.
                new GameObject("Topic").AddComponent<TextMeshProUGUI>().transform.SetParent(tip.transform);
                element.AddComponent<UITooltip>().m_tooltipPrefab = tip;
                screen.SetActive(false);
                InventoryGui inventory = screen.AddComponent<InventoryGui>();
                inventory.m_playerGrid = screen.AddComponent<InventoryGrid>();
                inventory.m_playerGrid.m_elementPrefab = element;
                GameObject panel = new GameObject("RecipePanel");
                panel.transform.SetParent(screen.transform);
                inventory.m_recipeName = new GameObject("RecipeName").AddComponent<TextMeshProUGUI>();
                inventory.m_recipeName.transform.SetParent(panel.transform);
                inventory.m_pvp = screen.AddComponent<UnityEngine.UI.Toggle>();
                screen.SetActive(true);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = sword.AddComponent<ItemDrop>();
                recipe.m_item.m_itemData.m_shared.m_name = "$item_sword_iron";
                Traverse.Create(inventory).Field("m_selectedRecipe").SetValue(new InventoryGui.RecipeDataPair(recipe, null));
                Transform Anvil() => panel.transform.Find("CraftedAnvil");
                // Drops follow crafting history: the never-crafted sword shows the outlined anvil.
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftingHistory;
                inventory.UpdateRecipe(player, 0f);
                Assert.True(Anvil().gameObject.activeSelf);
                Assert.Equal("Craft once to unlock enchanted drops.", Anvil().GetComponent<UITooltip>().m_text);
                // Under another gating mode, no anvil.
                EpicLoot.EpicLoot.GatedItemTypeMode = GatedItemTypeMode.CraftableItems;
                inventory.UpdateRecipe(player, 0f);
                Assert.False(Anvil().gameObject.activeSelf);
            }
            finally
            {
                EpicLoot.EpicLoot.GatedItemTypeMode = mode;
                foreach (GameObject gone in new[] { screen, element, tip, sword, player.gameObject })
                    Object.Destroy(gone);
                (InventoryGui.instance, Player.m_localPlayer) = (gui, local);
            }
        }
    }
}
