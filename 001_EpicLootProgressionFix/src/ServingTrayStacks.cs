/*
 * When a player equips a stacked serving tray, only one tray is equipped. A first-priority prefix
 * on Humanoid.EquipItem splits one tray into a free inventory slot and passes that single item on
 * to the original method. Inventory's FindEmptySlot and Changed are called through delegates built
 * once by reflection.
 */
using HarmonyLib;
using System;

namespace EpicLootProgressionFix;

internal static class ServingTrayStacks
{
    private static readonly Func<Inventory, bool, Vector2i> FindEmptySlot =
        AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(AccessTools.Method(typeof(Inventory),
            nameof(Inventory.FindEmptySlot)));
    private static readonly Action<Inventory, bool, bool> Changed =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory),
            nameof(Inventory.Changed)));

    internal static bool IsTray(ItemDrop.ItemData? item) => item?.m_shared?.m_name == "$item_feaster";

    // Valheim treats a durability at or above the maximum as whole integrity.
    internal static bool Full(ItemDrop.ItemData item) => item.m_durability >= item.GetMaxDurability() - 0.001f;

    internal static void Initialize(IntegrationPatches harmony) => harmony.Patch(
        AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem)),
        new HarmonyMethod(typeof(ServingTrayStacks), nameof(EquipOne)) { priority = Priority.First });

    // Move a single stack member into the first free slot while preserving its description and durability.
    internal static ItemDrop.ItemData? TakeOne(Inventory inventory, ItemDrop.ItemData stack)
    {
        // A negative x means the bag has no free slot, and the stack is left untouched.
        Vector2i slot = FindEmptySlot(inventory, false);
        if (slot.x < 0)
        {
            return null;
        }

        // The clone keeps the stack's data and durability, and decrementing the original keeps the
        // total unchanged: a stack of 3 becomes 2 plus the new single tray.
        ItemDrop.ItemData one = stack.Clone();
        one.m_stack = 1;
        one.m_gridPos = slot;
        stack.m_stack--;
        inventory.GetAllItems().Add(one);
        Changed(inventory, false, false);
        return one;
    }

    private static bool EquipOne(Humanoid __instance, ref ItemDrop.ItemData? item, ref bool __result)
    {
        // Only a multi-tray stack held in the player's own inventory is split; every other item
        // equips as before.
        if (!IsTray(item) || item!.m_stack <= 1 || __instance is not Player ||
            !((Player)__instance).GetInventory().ContainsItem(item))
        {
            return true;
        }

        ItemDrop.ItemData? one = TakeOne(((Player)__instance).GetInventory(), item);
        if (one is not null)
        {
            item = one;
            return true;
        }

        __instance.Message(MessageHud.MessageType.Center,
            "Make room in the bag to take one serving tray from the stack.");
        // Returning false skips EquipItem, and __result reports the equip as failed.
        __result = false;
        return false;
    }
}
