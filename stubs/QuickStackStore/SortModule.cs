// Stand-in for the Quick Stack - Store - Sort plug-in (goldenrevolver.quick_stack_store): sorting a chest's items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickStackStore
{
    public static class SortModule
    {
        // Favorited items and slots stay where they are.
        public static bool ShouldSortItem(ItemDrop.ItemData item, UserConfig config)
        {
            return !config.IsSlotFavorited(item.m_gridPos) && !config.IsItemNameFavorited(item.m_shared);
        }

        public static void SortContainer(Container container)
        {
            Inventory inventory = container.GetInventory();
            UserConfig config = Player.m_localPlayer != null ? UserConfig.GetPlayerConfig(Player.m_localPlayer.GetPlayerID()) : null;
            List<ItemDrop.ItemData> toSort = inventory.GetAllItems().Where(item => config == null || ShouldSortItem(item, config)).ToList();
            if (QSSConfig.SortConfig.SortMergesStacks.Value)
                MergeStacks(toSort, inventory);
            toSort.Sort(SortCompare);
            List<Vector2i> slots = GetAllowedSlots(inventory);
            for (int index = 0; index < toSort.Count && index < slots.Count; index++)
                toSort[index].m_gridPos = slots[index];
            inventory.Changed();
        }

        // Weight sorts the heaviest first; the others ascend.
        public static int SortCompare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int result = SortByGetter(a).CompareTo(SortByGetter(b));
            SortCriteriaEnum criteria = QSSConfig.SortConfig.SortCriteria.Value;
            if (criteria == SortCriteriaEnum.Weight)
                result = -result;
            return result != 0 ? result : string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
        }

        public static IComparable SortByGetter(ItemDrop.ItemData item)
        {
            switch (QSSConfig.SortConfig.SortCriteria.Value)
            {
                case SortCriteriaEnum.InternalName: return item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
                case SortCriteriaEnum.TranslatedName: return item.m_shared.m_name;
                case SortCriteriaEnum.Weight: return item.m_shared.m_weight;
                default: return (int)item.m_shared.m_itemType;
            }
        }

        // Pours each stack into earlier stacks of the same item.
        public static void MergeStacks(List<ItemDrop.ItemData> toMerge, Inventory inventory)
        {
            for (int i = 0; i < toMerge.Count; i++)
            {
                ItemDrop.ItemData item = toMerge[i];
                for (int j = 0; j < i && item.m_stack > 0; j++)
                {
                    ItemDrop.ItemData stack = toMerge[j];
                    int space = stack.m_shared.m_maxStackSize - stack.m_stack;
                    if (space <= 0 || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality)
                        continue;
                    int amount = Math.Min(space, item.m_stack);
                    stack.m_stack += amount;
                    item.m_stack -= amount;
                }
                if (item.m_stack <= 0)
                {
                    inventory.RemoveItem(item);
                    toMerge.RemoveAt(i--);
                }
            }
        }

        // Every cell row by row, less the cells kept as equipment or quick slots and those that hold a
        // favorited item.
        public static List<Vector2i> GetAllowedSlots(Inventory inventory)
        {
            UserConfig config = Player.m_localPlayer != null ? UserConfig.GetPlayerConfig(Player.m_localPlayer.GetPlayerID()) : null;
            List<Vector2i> slots = new List<Vector2i>();
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    if (CompatibilitySupport.IsEquipOrQuickSlot(new Vector2i(x, y)) || config != null && item != null && config.IsItemNameFavorited(item.m_shared))
                        continue;
                    slots.Add(new Vector2i(x, y));
                }
            return slots;
        }
    }
}
