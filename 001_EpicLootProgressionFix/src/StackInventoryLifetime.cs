/*
 * Replaces a patch's list of already handled inventories with a weak table, so inventories it has
 * seen can still be garbage-collected. WeakMembership is a transpiler. For the grid update patch
 * it redirects List<Inventory>.Contains and Add to Contains and Remember; for other methods it
 * redirects Clear to Reset. The table and the null flag are shared by all the rewritten methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class StackInventoryLifetime
{
    /// <summary>
    /// Keys are held weakly, and marker is the only value stored, since only presence matters.
    /// </summary>
    private static ConditionalWeakTable<Inventory, object> patched = new();
    private static readonly object marker = new();
    /// <summary>
    /// A ConditionalWeakTable cannot take a null key, so a null inventory is tracked with this
    /// flag.
    /// </summary>
    private static bool patchedNull;

    /// <summary>
    /// Attaches WeakMembership to every patch method of ItemStacksItemWeights that queries or
    /// clears a List&lt;Inventory&gt;.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet(PluginIds.ItemStacks, out var plugin)) return;
        var membership = new[] { nameof(List<Inventory>.Contains), nameof(List<Inventory>.Clear) }
            .Select(name => AccessTools.Method(typeof(List<Inventory>), name)).ToList();
        foreach (var method in AccessTools.GetTypesFromAssembly(plugin.Instance.GetType().Assembly)
                     .Where(type => type.IsDefined(typeof(HarmonyPatch), false)).SelectMany(AccessTools.GetDeclaredMethods))
            if (method.GetMethodBody() != null && PatchProcessor.ReadMethodBody(method).Any(code => membership.Contains(code.Value as MethodInfo)))
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(StackInventoryLifetime), nameof(WeakMembership)));
    }

    private static IEnumerable<CodeInstruction> WeakMembership(
        IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        // Which rewrite applies depends only on the name of the class declaring the patched
        // method.
        var inventoryGrid = original.DeclaringType!.Name ==
                            "InventoryGrid_UpdateInventory_PatchContainerItems";
        var membership = instructions;
        if (inventoryGrid)
        {
            // Each replaced call must appear exactly once, or CallInstead throws with the given
            // message.
            membership = Transpilers.CallInstead(membership, instruction =>
                    instruction.Calls(AccessTools.Method(
                        typeof(List<Inventory>), nameof(List<Inventory>.Contains))),
                AccessTools.Method(typeof(StackInventoryLifetime),
                    nameof(Contains)), 1,
                "The inventory patch membership query changed.");
            return Transpilers.CallInstead(membership, instruction =>
                    instruction.Calls(AccessTools.Method(
                        typeof(List<Inventory>), nameof(List<Inventory>.Add))),
                AccessTools.Method(typeof(StackInventoryLifetime), nameof(Remember)),
                1, "The inventory patch membership insertion changed.");
        }

        return Transpilers.CallInstead(membership, instruction =>
                instruction.Calls(AccessTools.Method(typeof(List<Inventory>),
                    nameof(List<Inventory>.Clear))),
            AccessTools.Method(typeof(StackInventoryLifetime), nameof(Reset)),
            1, "The inventory patch membership reset changed.");
    }

    /// <summary>
    /// The list parameter takes the instance that the replaced call leaves on the stack and is
    /// ignored.
    /// </summary>
    private static bool Contains(List<Inventory> unused, Inventory inventory)
    {
        return inventory != null ? patched.TryGetValue(inventory, out _) :
            patchedNull;
    }

    private static void Remember(List<Inventory> unused, Inventory inventory)
    {
        if (inventory == null)
        {
            patchedNull = true;
            return;
        }

        // GetValue adds an entry only when it is absent, so a repeated inventory is not stored
        // twice.
        patched.GetValue(inventory, _ => marker);
    }

    /// <summary>
    /// A fresh table drops every entry at once, and the real list is still cleared so both stay
    /// empty together.
    /// </summary>
    private static void Reset(List<Inventory> original)
    {
        patched = new ConditionalWeakTable<Inventory, object>();
        patchedNull = false;
        original.Clear();
    }
}
