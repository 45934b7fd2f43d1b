/*
 * Replaces Door.UseItem's one call to Inventory.RemoveItem(item) with Consume. Consume removes a
 * single unit when the key's shared name is the bloodgold key, and otherwise calls the overload
 * that removes the whole entry.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Bloodgold keys are consumed one from the stack; any other key removes its whole entry.
/// </summary>
[HarmonyPatch(typeof(Door), nameof(Door.UseItem))]
internal static class IntricateKeyConsumption
{
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    return Transpilers.CallInstead(instructions,
        instruction => instruction.Calls(AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem),
            new[] { typeof(ItemDrop.ItemData) })),
        AccessTools.Method(typeof(IntricateKeyConsumption), nameof(Consume)), 1,
        "Door.UseItem no longer removes one inventory entry");
  }

  private static bool Consume(Inventory inventory, ItemDrop.ItemData key)
  {
    // Both branches return a bool, like the call this method replaces.
    return key.m_shared.m_name == "$item_bloodgoldkey" ? inventory.RemoveItem(key, 1) : inventory.RemoveItem(key);
  }
}
