using HarmonyLib;
using QuickStackStore;
using UnityEngine;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>Favorites an item as a player does: Quick Stack's favoriting click on its cell of the inventory grid.</summary>
    internal static class FavoriteClicks
    {
        internal static bool Toggle(Player player, Vector2i cell)
        {
            GameObject gridBody = new GameObject("FavoriteGrid");
            try
            {
                InventoryGrid grid = gridBody.AddComponent<InventoryGrid>();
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
