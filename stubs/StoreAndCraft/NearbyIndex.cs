// Stand-in for the StoreAndCraft plug-in (com.morda.storeandcraft): its index of the containers near the player, and the item counts it keeps from them.
using System.Collections.Generic;
using UnityEngine;

namespace StoreAndCraft
{
    public static class NearbyIndex
    {
        public const float DefaultRange = 20f;
        internal static readonly List<Container> Containers = new();
        internal static readonly Dictionary<string, int> Counts = new();

        // Finds the containers within range of the position (a negative range takes the default).
        public static void ForceRescanAt(Vector3 position, float range)
        {
            if (range < 0f)
                range = DefaultRange;
            Containers.Clear();
            foreach (Container container in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (container.GetInventory() != null && Vector3.Distance(container.transform.position, position) <= range)
                    Containers.Add(container);
        }

        public static void InvalidateCounts()
        {
            Counts.Clear();
        }
    }

    // What EpicLoot's crafting and enchanting screens ask of the index.
    public static class EpicLootBridge
    {
        public static List<ItemDrop.ItemData> GetNearbyItems()
        {
            List<ItemDrop.ItemData> items = new();
            foreach (Container container in NearbyIndex.Containers)
                if (container)
                    items.AddRange(container.GetInventory().GetAllItems());
            return items;
        }

        public static int CountNearbyItem(string name)
        {
            if (!NearbyIndex.Counts.TryGetValue(name, out int count))
            {
                foreach (ItemDrop.ItemData item in GetNearbyItems())
                    if (item.m_shared.m_name == name)
                        count += item.m_stack;
                NearbyIndex.Counts[name] = count;
            }
            return count;
        }
    }
}
