/*
 * Crafts a sword through InventoryGui three times, first as a new item and then as upgrades of the
 * previous result. Each result must come out at full durability for its quality: 200 plus 50 for
 * each level above one, giving 200, 250 and 300. The world object is kept inactive while ObjectDB
 * and InventoryGui are given their items and settings, so their Awake runs only on activation. The
 * global instances are restored in finally.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class UpgradeDurabilityTests
    {
        [Fact]
        public void AnUpgradedItemComesBackAtItsNewFullDurability()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, InventoryGui screen, Player local) = (ObjectDB.instance, InventoryGui.instance, Player.m_localPlayer);
            GameObject world = new GameObject("UpgradeWorld"), sword = new GameObject("UpgradeSword");
            GameObject body = new GameObject("UpgradePlayer");
            try
            {
                ItemDrop.ItemData prefabItem = sword.AddComponent<ItemDrop>().m_itemData;
                (prefabItem.m_shared.m_name, prefabItem.m_shared.m_maxDurability, prefabItem.m_shared.m_durabilityPerLevel, prefabItem.m_durability) = ("$upgrade_sword", 200f, 50f, 200f);
                world.SetActive(false);
                world.AddComponent<ObjectDB>().m_items.Add(sword);
                InventoryGui gui = world.AddComponent<InventoryGui>();
                // A zero bonus chance takes chance out of what a craft yields, so the results are
                // fixed.
                gui.m_craftBonusChance = 0f;
                world.SetActive(true);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                (player.m_inventory, player.m_noPlacementCost) = (new Inventory("Inventory", null, 8, 4), true);
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.m_item = sword.GetComponent<ItemDrop>();
                recipe.m_resources = new Piece.Requirement[0];
                // Selects the recipe through the private m_selectedRecipe field, with the item
                // being upgraded or null for a new one. It then presses craft, runs DoCrafting for
                // the player, and returns the inventory's last item as the result.
                ItemDrop.ItemData Craft(ItemDrop.ItemData upgrading)
                {
                    Traverse.Create(gui).Field("m_selectedRecipe").SetValue(new InventoryGui.RecipeDataPair(recipe, upgrading));
                    gui.OnCraftPressed();
                    gui.DoCrafting(player);
                    return player.m_inventory.GetAllItems()[^1];
                }
                // A new sword keeps its prefab's durability.
                ItemDrop.ItemData made = Craft(null);
                Assert.Equal((1, 200f), (made.m_quality, made.m_durability));
                // Worn down and upgraded twice, it comes back full at each new quality: UpgradeDurability
                // marks the item on its way through DoCrafting, UpgradedItemDurability fills the one added.
                made.m_durability = 20f;
                ItemDrop.ItemData better = Craft(made);
                Assert.Equal((2, 250f), (better.m_quality, better.m_durability));
                // The third craft is read from the inventory's last item: 200 + 50 × 2 = 300 at
                // quality 3.
                Assert.Equal((3, 300f), (Craft(better).m_quality, player.m_inventory.GetAllItems()[^1].m_durability));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, sword, body })
                    Object.Destroy(gone);
                (ObjectDB.instance, InventoryGui.instance, Player.m_localPlayer) = (objects, screen, local);
            }
        }
    }
}
