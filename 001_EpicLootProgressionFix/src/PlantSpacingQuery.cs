/*
 * Makes the plant grow-space check see every nearby collider instead of only as many as the game's
 * shared static buffer holds. The transpiler swaps both sphere-overlap calls in HaveGrowSpace for
 * CompleteOverlap. That method grows the buffer until the result fits, stores the larger buffer
 * back in the game's static field, and clears slots left over from an earlier, larger result.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Plant), nameof(Plant.HaveGrowSpace))]
internal static class PlantSpacingQuery
{
    private static readonly AccessTools.FieldRef<Collider[]> Colliders =
        AccessTools.StaticFieldRefAccess<Collider[]>(
            AccessTools.Field(typeof(Plant), "s_colliders"));
    /// <summary>
    /// Number of slots filled by the previous query, used to clear stale entries.
    /// </summary>
    private static int retainedCount;

    private static System.Collections.Generic.IEnumerable<CodeInstruction>
        Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction>
            instructions)
    {
        var overlap = AccessTools.Method(typeof(Physics), nameof(
            Physics.OverlapSphereNonAlloc), new[]
        {
            typeof(Vector3),
            typeof(float),
            typeof(Collider[]),
            typeof(int)
        });
        // Exactly two call sites are expected, and any other count throws with this message.
        return Transpilers.CallInstead(instructions, instruction =>
                instruction.Calls(overlap), AccessTools.Method(
                typeof(PlantSpacingQuery), nameof(CompleteOverlap)), 2,
            "Plant spacing overlap queries changed.");
    }

    private static int CompleteOverlap(Vector3 position, float radius,
        Collider[] colliders, int mask)
    {
        var count = Physics.OverlapSphereNonAlloc(position, radius, colliders, mask);
        // A full buffer may mean the result was cut short, so the size doubles until a query fills
        // fewer slots than the length; for example, 16 filled grows to 32, and 20 hits then stop
        // the loop.
        while (count == colliders.Length)
        {
            colliders = new Collider[checked(colliders.Length * 2)];
            Colliders() = colliders;
            count = Physics.OverlapSphereNonAlloc(position, radius, colliders, mask);
        }

        if (count < retainedCount)
        {
            // Slots from count up to the previous count are nulled so the array does not keep
            // colliders from an earlier query.
            Array.Clear(colliders, count, retainedCount - count);
        }

        retainedCount = count;
        return count;
    }
}
