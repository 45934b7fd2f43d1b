/*
 * Reroutes the single store to an item's durability inside Player.DamageArmorDurability through
 * WriteDurability, which keeps the write only for items whose shared data uses durability.
 * Patching throws unless exactly one such store is found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Armor damage only changes the durability of items that use durability.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
internal static class ArmorDurabilityProtection
{
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    FieldInfo durability = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_durability));
    MethodInfo write = AccessTools.Method(typeof(ArmorDurabilityProtection), nameof(WriteDurability));
    int writes = 0;
    foreach (CodeInstruction instruction in instructions)
    {
      if (!instruction.StoresField(durability))
      {
        yield return instruction;
        continue;
      }

      writes++;
      // The stack already holds the item and the value the store would take, matching
      // WriteDurability's parameters; labels and blocks move across so branches into the store
      // still reach the call.
      yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, write).MoveLabelsFrom(instruction).
          MoveBlocksFrom(instruction);
    }

    if (writes != 1) throw new InvalidOperationException("The native armor durability write moved.");
  }

  private static void WriteDurability(ItemDrop.ItemData item, float durability)
  {
    if (item.m_shared.m_useDurability) item.m_durability = durability;
  }
}
