// Stand-in for the ItemStacksItemWeights plug-in: its plug-in class with the stack settings, the
// item processing that applies them to items and inventories, and the items' default stack sizes;
// its patches that apply them to prefabs and, once an inventory, to items shown in a grid.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ItemStacksItemWeights
{
    [BepInPlugin("shudnal.ItemStacksItemWeights", "Item Stacks Item Weights", "1.1.1")]
    public class ItemStacksItemWeights : BaseUnityPlugin
    {
        public static ConfigEntry<float> stackSizeMultiplier;
        public static ConfigEntry<string> itemStackSizes;

        public void Awake()
        {
            stackSizeMultiplier = Config.Bind("Stack size", "Multiplier", 1f, "Stack size of every stackable item is multiplied by this.");
            itemStackSizes = Config.Bind("Stack size", "Items", "", "Stack sizes set by item name, as name:size pairs separated by commas.");
            ItemProcessing.LoadItemStackSizes();
            itemStackSizes.SettingChanged += (sender, args) => ItemProcessing.LoadItemStackSizes();
            new Harmony("shudnal.ItemStacksItemWeights").PatchAll(typeof(ItemStacksItemWeights).Assembly);
        }
    }

    public class ItemConfig
    {
        public Dictionary<string, int> stackSize = new Dictionary<string, int>();
    }

    public static class ItemDefaults
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, object> defaultStacks = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, object>();

        // The stack size the item had before the plug-in changed it.
        public static int GetDefaultItemStack(ItemDrop.ItemData.SharedData shared)
        {
            return (int)defaultStacks.GetValue(shared, data => data.m_maxStackSize);
        }
    }

    public static class ItemProcessing
    {
        public static ItemConfig itemConfig = new ItemConfig();

        public static void LoadItemStackSizes()
        {
            itemConfig.stackSize.Clear();
            foreach (string pair in ItemStacksItemWeights.itemStackSizes.Value.Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int size))
                    itemConfig.stackSize[parts[0].Trim()] = size;
            }
        }

        // Sets the item's stack size from the table or the multiplier; only items that stack by
        // default are changed. True when the stack size changed.
        public static bool PatchShared(ItemDrop.ItemData.SharedData shared)
        {
            string name = shared.m_name;
            int before = shared.m_maxStackSize;
            int limit = ItemDefaults.GetDefaultItemStack(shared);
            bool scalable = limit > 1;
            if (!scalable)
                return false;
            if (!itemConfig.stackSize.TryGetValue(name, out int size))
                size = (int)(limit * ItemStacksItemWeights.stackSizeMultiplier.Value);
            shared.m_maxStackSize = size < 1 ? 1 : size;
            return shared.m_maxStackSize != before;
        }

        // Applies the stack settings to one item and gives its stack size.
        public static int PatchItem(ItemDrop.ItemData item)
        {
            PatchShared(item.m_shared);
            return item.m_shared.m_maxStackSize;
        }

        public static bool PatchInventory(Inventory inventory)
        {
            bool changed = false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                changed |= PatchShared(item.m_shared);
            return changed;
        }
    }

    // Item prefabs get their stack sizes when the object database wakes.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static class ObjectDB_Awake_Patch
    {
        public static void Postfix(ObjectDB __instance)
        {
            foreach (UnityEngine.GameObject prefab in __instance.m_items)
            {
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop != null)
                    ItemProcessing.PatchItem(drop.m_itemData);
            }
        }
    }

    // Items shown in an inventory grid get the stack settings, once for each inventory.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    public static class InventoryGrid_UpdateInventory_PatchContainerItems
    {
        public static readonly List<Inventory> patchedInventories = new List<Inventory>();

        public static void Prefix(Inventory inventory)
        {
            if (patchedInventories.Contains(inventory))
                return;
            ItemProcessing.PatchInventory(inventory);
            patchedInventories.Add(inventory);
        }
    }

    // A new object database starts a new game: inventories get the stack settings afresh.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static class ObjectDB_Awake_ResetPatchedInventories
    {
        public static void Postfix()
        {
            InventoryGrid_UpdateInventory_PatchContainerItems.patchedInventories.Clear();
        }
    }
}
