// Stand-in for the Quick Stack - Store - Sort plug-in (goldenrevolver.quick_stack_store): quick stacking into nearby chests and restocking from them.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    public static class ContainerFinder
    {
        public static List<Container> AllContainers = new List<Container>();

        public static float Range = 10f;

        public static List<Container> FindContainersInRange(Vector3 position, float range)
        {
            return AllContainers.Where(container => container != null &&
                Vector3.Distance(container.transform.position, position) <= range).ToList();
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        public static class Container_Awake_Patch
        {
            public static void Postfix(Container __instance)
            {
                AllContainers.Add(__instance);
            }
        }
    }

    public static class AreaStackRestockHelper
    {
        // A chest that this game doesn't own is used only when nobody has it open.
        public static bool ShouldAffectNonOwnerContainer(Container container, long playerId, bool allowOwnerless)
        {
            // In this stub the player id and the ownerless flag are ignored, so only the in-use
            // check decides; the plug-in also weighs those two arguments.
            return !container.IsInUse();
        }

        public static List<Container> NearbyContainers(Player player)
        {
            return ContainerFinder.FindContainersInRange(player.transform.position, ContainerFinder.Range)
                .Where(container => container.IsOwner() || ShouldAffectNonOwnerContainer(container, player.GetPlayerID(), true))
                .ToList();
        }
    }

    public static class CompatibilitySupport
    {
        // Cells that another inventory plug-in keeps as equipment or quick slots.
        public static bool InternalIsEquipOrQuickSlot(Vector2i itemPos, bool includeRestockableSlots)
        {
            // This stub always answers false, so no cell is ever held back from quick stacking,
            // restocking or sorting; the plug-in answers from the inventory plug-ins it finds
            // loaded.
            return false;
        }

        public static bool IsEquipOrQuickSlot(Vector2i itemPos, bool includeRestockableSlots = true)
        {
            return InternalIsEquipOrQuickSlot(itemPos, includeRestockableSlots);
        }
    }

    public static class Helper
    {
        // Row by row, left to right.
        public static int CompareSlotOrder(Vector2i a, Vector2i b)
        {
            return a.y != b.y ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x);
        }
    }

    public static class QuickStackModule
    {
        public static void DoQuickStack(Player player)
        {
            Inventory inventory = player.GetInventory();
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            List<ItemDrop.ItemData> nonTrophies = inventory.GetAllItems()
                .Where(item => !CompatibilitySupport.IsEquipOrQuickSlot(item.m_gridPos) && !config.IsItemNameOrSlotFavorited(item) && ShouldQuickStackItem(item))
                .ToList();
            nonTrophies.Sort((a, b) => -Helper.CompareSlotOrder(a.m_gridPos, b.m_gridPos));
            int moved = 0;
            foreach (Container container in AreaStackRestockHelper.NearbyContainers(player))
                moved += QuickStackIntoThisContainer(nonTrophies, container.GetInventory(), inventory);
            if (moved > 0)
                player.Message(MessageHud.MessageType.Center, $"Quick stacked {moved}");
        }

        // Only items that stack are quick stacked.
        public static bool ShouldQuickStackItem(ItemDrop.ItemData item)
        {
            return !item.m_equipped && item.m_shared.m_maxStackSize > 1;
        }

        public static int QuickStackIntoThisContainer(List<ItemDrop.ItemData> nonTrophies, Inventory container, Inventory playerInventory)
        {
            int moved = GetQuickStackCountIntoThisContainer(nonTrophies, container, playerInventory);
            if (moved > 0) container.Changed();
            return moved;
        }

        // Moves every listed item that the chest already holds one of.
        public static int GetQuickStackCountIntoThisContainer(List<ItemDrop.ItemData> nonTrophies, Inventory container, Inventory playerInventory)
        {
            int moved = 0;
            for (int index = nonTrophies.Count - 1; index >= 0; index--)
            {
                ItemDrop.ItemData item = nonTrophies[index];
                if (!container.GetAllItems().Any(stored => stored.m_shared.m_name == item.m_shared.m_name && stored.m_quality == item.m_quality))
                    continue;
                if (!container.AddItem(item))
                    continue;
                playerInventory.RemoveItem(item);
                nonTrophies.RemoveAt(index);
                moved++;
            }
            return moved;
        }
    }

    public static class RestockModule
    {
        public static bool ShouldRestockItem(ItemDrop.ItemData item)
        {
            return item.m_shared.m_maxStackSize > 1 && !CompatibilitySupport.IsEquipOrQuickSlot(item.m_gridPos, false);
        }

        // Tops up partial stacks in the inventory from nearby chests.
        public static void DoRestock(Player player)
        {
            Inventory inventory = player.GetInventory();
            foreach (Container container in AreaStackRestockHelper.NearbyContainers(player))
            {
                Inventory chest = container.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    if (!ShouldRestockItem(item))
                        continue;
                    foreach (ItemDrop.ItemData stored in chest.GetAllItems().ToList())
                    {
                        int wanted = item.m_shared.m_maxStackSize - item.m_stack;
                        if (wanted <= 0) break;
                        if (stored.m_shared.m_name != item.m_shared.m_name || stored.m_quality != item.m_quality) continue;
                        int amount = Mathf.Min(wanted, stored.m_stack);
                        item.m_stack += amount;
                        stored.m_stack -= amount;
                        if (stored.m_stack <= 0) chest.RemoveItem(stored);
                    }
                }
                chest.Changed();
            }
            inventory.Changed();
        }
    }
}
