// Stand-in for the EquipmentAndQuickSlots plug-in (randyknapp.mods.equipmentandquickslots): the slot layout in the hidden rows under the player's bag.
using System.Collections.Generic;

namespace EquipmentAndQuickSlots
{
    public static class Slots
    {
        public const int QuickSlotCount = 6;
        // The bag's own rows; the equipment row and the quick-slot row lie below them.
        public static int VisibleRows { get; set; } = 4;

        public class Slot
        {
            private readonly Vector2i _gridPos;
            private readonly ItemDrop.ItemData.ItemType[] _types;

            public Slot(string id, Vector2i gridPos, params ItemDrop.ItemData.ItemType[] types)
            {
                ID = id;
                _gridPos = gridPos;
                _types = types;
            }

            public string ID { get; }
            public Vector2i GridPos => _gridPos;
            public bool IsActive { get; set; } = true;
            public bool IsQuickSlot => _types.Length == 0;
            public bool IsEquipmentSlot => !IsQuickSlot;
            public ItemDrop.ItemData Item => Player.m_localPlayer?.GetInventory()?.GetItemAt(_gridPos.x, _gridPos.y);
            public bool IsFree => Item == null;

            public bool ItemFits(ItemDrop.ItemData item)
            {
                if (item == null)
                    return false;
                if (IsQuickSlot)
                    return true;
                foreach (ItemDrop.ItemData.ItemType type in _types)
                    if (item.m_shared.m_itemType == type)
                        return true;
                return false;
            }
        }

        public static readonly List<Slot> All = Layout();

        private static List<Slot> Layout()
        {
            int equipmentRow = VisibleRows, quickRow = VisibleRows + 1;
            List<Slot> slots = new()
            {
                new Slot("Helmet", new Vector2i(0, equipmentRow), ItemDrop.ItemData.ItemType.Helmet),
                new Slot("Chest", new Vector2i(1, equipmentRow), ItemDrop.ItemData.ItemType.Chest),
                new Slot("Legs", new Vector2i(2, equipmentRow), ItemDrop.ItemData.ItemType.Legs),
                new Slot("Shoulder", new Vector2i(3, equipmentRow), ItemDrop.ItemData.ItemType.Shoulder),
                new Slot("Utility", new Vector2i(4, equipmentRow), ItemDrop.ItemData.ItemType.Utility),
                new Slot("Trinket", new Vector2i(5, equipmentRow), ItemDrop.ItemData.ItemType.Trinket),
            };
            for (int index = 0; index < QuickSlotCount; index++)
                slots.Add(new Slot("QuickSlot" + (index + 1), new Vector2i(index, quickRow)));
            return slots;
        }

        public static Slot GetSlotInGrid(Vector2i pos)
        {
            foreach (Slot slot in All)
                if (slot.GridPos.x == pos.x && slot.GridPos.y == pos.y)
                    return slot;
            return null;
        }

        // The equipment slot that takes this item, if any.
        public static Slot GetItemSlot(ItemDrop.ItemData item)
        {
            foreach (Slot slot in All)
                if (slot.IsActive && slot.IsEquipmentSlot && slot.ItemFits(item))
                    return slot;
            return null;
        }
    }

    public static class DeathPatches
    {
        // Whether an item taken back from the grave goes straight into its equipment slot.
        public static bool IsItemToEquip(Player player, ItemDrop.ItemData item, string playerId)
        {
            Slots.Slot slot = Slots.GetItemSlot(item);
            return slot != null && player.GetInventory().GetItemAt(slot.GridPos.x, slot.GridPos.y) == null;
        }
    }
}

namespace EquipmentAndQuickSlots
{
    public static class API
    {
        // Whether the cell of the player's grid is one of the slots, and which.
        public static bool IsSlotCell(int x, int y, ref string slotId)
        {
            Slots.Slot slot = Slots.GetSlotInGrid(new Vector2i(x, y));
            if (slot == null)
                return false;
            slotId = slot.ID;
            return true;
        }
    }
}
