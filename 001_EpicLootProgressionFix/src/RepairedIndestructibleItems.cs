/*
 * After each single-item repair, every item in the local player's inventory that carries the
 * Indestructible effect goes through Sync again, including items reverted while broken.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

// After a repair, Indestructible gear in the player's inventory is synced again.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
internal static class RepairedIndestructibleItems
{
    private static void Postfix()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.HasMagicEffect(MagicEffectType.Indestructible, true))
                {
                    Indestructible.Sync(item);
                }
            }
        }
    }
}
