/*
 * Builds a local player with a small loaded inventory and toggles favorites through Quick Stack's
 * click handler on a throwaway InventoryGrid, for tests that need favorited items.
 */
using HarmonyLib;
using QuickStackStore;
using UnityEngine;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>Favorites an item as a player does: Quick Stack's favoriting click on its cell of the inventory grid.</summary>
    internal static class FavoriteClicks
    {
        /// <summary>
        /// Ten of an item that stacks to 50, so the stack is neither single nor full.
        /// </summary>
        internal static ItemDrop.ItemData Stack(string name)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = 10 };
            (item.m_shared.m_name, item.m_shared.m_maxStackSize) = (name, 50);
            return item;
        }

        /// <summary>The local player, loaded, with 10 stone at (0,0), favorited, and 10 resin at (1,0).</summary>
        internal static Player FavoritedStone(GameObject body, out ItemDrop.ItemData stone, out ItemDrop.ItemData resin)
        {
            Player player = Player.m_localPlayer = body.AddComponent<Player>();
            // An 8 by 4 grid, so cells (0,0) and (1,0) are both free for the two stacks.
            player.m_inventory = new Inventory("Inventory", null, 8, 4);
            player.Load(new ZPackage(new byte[4]));
            player.m_inventory.AddItem(Stack("$item_stone"), new Vector2i(0, 0));
            player.m_inventory.AddItem(Stack("$item_resin"), new Vector2i(1, 0));
            (stone, resin) = (player.m_inventory.GetItemAt(0, 0), player.m_inventory.GetItemAt(1, 0));
            Toggle(player, new Vector2i(0, 0));
            return player;
        }

        /// <summary>
        /// Returns the click handler's result; the grid object exists only for this call and is
        /// destroyed in finally.
        /// </summary>
        internal static bool Toggle(Player player, Vector2i cell)
        {
            GameObject gridBody = new GameObject("FavoriteGrid");
            try
            {
                InventoryGrid grid = gridBody.AddComponent<InventoryGrid>();
                // m_inventory is private, so reflection points the grid at the player's inventory.
                AccessTools.Field(typeof(InventoryGrid), "m_inventory").SetValue(grid, player.GetInventory());
                return InventoryGridButtonHandlingPatches.HandleClickInternal(grid, cell, true);
            }
            finally
            {
                Object.Destroy(gridBody);
            }
        }
    }
}
