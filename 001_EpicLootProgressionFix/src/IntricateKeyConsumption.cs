/*
 * A transpiler swaps the single Inventory.RemoveItem(ItemData) call in Door.UseItem for Consume,
 * which receives the same inventory and item from the stack and returns the same bool.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Replaces the key removal in Door.UseItem: a bloodgold key is removed one at
/// a time from its stack, every other key is removed as before.
/// </summary>
[HarmonyPatch(typeof(Door), nameof(Door.UseItem))]
internal static class IntricateKeyConsumption
{
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(
            instructions,
            instruction => instruction.Calls(AccessTools.Method(
                typeof(Inventory),
                nameof(Inventory.RemoveItem),
                [typeof(ItemDrop.ItemData)]
            )),
            AccessTools.Method(
                typeof(IntricateKeyConsumption),
                nameof(Consume)
            ),
            occurrences: 1,
            fallback: "Door.UseItem no longer removes one inventory entry"
        );

    /// <summary>
    /// Matched by the exact shared name token: a stack of three bloodgold keys, for example,
    /// becomes two after one opening, while any other key's whole entry is removed.
    /// </summary>
    private static bool Consume(Inventory inventory, ItemDrop.ItemData key) =>
        key.m_shared.m_name == "$item_bloodgoldkey"
            ? inventory.RemoveItem(key, 1)
            : inventory.RemoveItem(key);
}
