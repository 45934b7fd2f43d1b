// Stand-in for the MultiUserChest plug-in: an item dragged out of an open chest into the player's
// inventory goes through a request to the chest's owner instead of moving by itself.
using HarmonyLib;

namespace MultiUserChest.Patches
{
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    [HarmonyAfter("randyknapp.mods.equipmentandquickslots")]
    public static class InventoryGui_OnSelectedItem_Patch
    {
        public static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos, ref ItemDrop.ItemData ___m_dragItem, ref Inventory ___m_dragInventory, int ___m_dragAmount, Container ___m_currentContainer)
        {
            Player player = Player.m_localPlayer;
            if (___m_dragItem == null || !player || !___m_currentContainer || ___m_dragInventory != ___m_currentContainer.GetInventory() || grid.GetInventory() != player.GetInventory())
                return true;
            ContainerHandler.RemoveItemFromChest(___m_currentContainer, ___m_dragItem, player.GetInventory(), pos, player.GetZDOID(), ___m_dragAmount);
            ___m_dragItem = null;
            ___m_dragInventory = null;
            return false;
        }
    }
}
