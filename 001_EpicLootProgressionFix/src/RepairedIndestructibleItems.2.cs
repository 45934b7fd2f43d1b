using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// After a repair, resync the indestructible effect of the local player's items.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
internal static class RepairedIndestructibleItems
{
  private static void Postfix()
  {
    Player player = Player.m_localPlayer;
    if (player == null) return;
    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
      if (item.HasMagicEffect(MagicEffectType.Indestructible, true)) Indestructible.Sync(item);
  }
}
