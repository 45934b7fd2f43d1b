// Stand-in for the EquipmentAndQuickSlots plug-in (randyknapp.mods.equipmentandquickslots): its drag rules, which equip an item dropped on its equipment slot.
using HarmonyLib;

namespace EquipmentAndQuickSlots
{
    public static class InventoryPatches
    {
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        public static class InventoryGui_OnSelectedItem_DragRules
        {
            public static void Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos, ItemDrop.ItemData ___m_dragItem, out ItemDrop.ItemData.SharedData __state)
            {
                Player player = Player.m_localPlayer;
                Slots.Slot slot = Slots.GetSlotInGrid(pos);
                bool onEquipmentSlot = player && ___m_dragItem != null && grid.GetInventory() == player.GetInventory() && slot != null && slot.IsEquipmentSlot;
                __state = onEquipmentSlot ? ___m_dragItem.m_shared : null;
            }

            public static void Postfix(Vector2i pos, ItemDrop.ItemData.SharedData __state)
            {
                if (__state == null)
                    return;
                ItemDrop.ItemData landed = LandedItem(pos, __state);
                if (landed != null && !Player.m_localPlayer.IsItemEquiped(landed))
                    Player.m_localPlayer.EquipItem(landed);
            }

            // The item that the drag left in the cell, known by its shared data.
            public static ItemDrop.ItemData LandedItem(Vector2i pos, ItemDrop.ItemData.SharedData shared)
            {
                ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().GetItemAt(pos.x, pos.y);
                return item != null && item.m_shared == shared ? item : null;
            }
        }
    }
}
