using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Items placed into empty inventory slots always fill from the top.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
internal static class InventoryPlacement
{
  private static void Prefix(ref bool topFirst)
  {
    topFirst = true;
  }
}
