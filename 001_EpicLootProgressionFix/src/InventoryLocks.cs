/*
 * Keeps one record per inventory in a weak table. The record is made by create on first request
 * and released along with the inventory.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class InventoryLocks {
  static readonly ConditionalWeakTable<Inventory, object> Records = new();
  static System.Func<object> create;
  static readonly ConditionalWeakTable<Inventory, object>.CreateValueCallback NewRecord =
    _ => create();

  static bool Get(Inventory inventory, ref object __result) {
    __result = Records.GetValue(inventory, NewRecord);
    return false;
  }
}
