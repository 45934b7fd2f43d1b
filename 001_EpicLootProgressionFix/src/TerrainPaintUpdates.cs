/*
 * Lets terrain modifiers skip heightmap refreshes that would change nothing. The transpiler finds
 * the single Heightmap.Poke call in PokeHeightmaps and turns it into a static call to Poke with
 * the modifier added. Poke returns early for modifiers that neither level, smooth nor clear paint.
 * It makes the refresh paint-only when the modifier does not level or smooth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(TerrainModifier), nameof(TerrainModifier.PokeHeightmaps))]
internal static class TerrainPaintUpdates
{
    private static void Poke(Heightmap heightmap, int delayed, bool paintOnly,
        TerrainModifier modifier)
    {
        // Example: a modifier with only m_paintCleared set still pokes, but as a paint-only
        // refresh.
        if (!modifier.m_level && !modifier.m_smooth && !modifier.m_paintCleared)
        {
            return;
        }

        heightmap.Poke(delayed, paintOnly || (!modifier.m_level &&
            !modifier.m_smooth));
    }

    private static System.Collections.Generic.IEnumerable<CodeInstruction>
        Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction>
            instructions)
    {
        var code = instructions.ToList();
        var poke = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Poke));
        var matches = Enumerable.Range(0, code.Count)
            .Where(index => code[index].Calls(poke)).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("The game's terrain modifier " +
                                                "refresh changed.");
        }

        var call = code[matches[0]];
        // The call becomes a load of the modifier, keeping its labels and exception blocks so
        // jumps and handlers still reach this point. The heightmap and both arguments already on
        // the stack, plus the modifier, then match Poke's four parameters.
        code[matches[0]] = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0)
        {
            labels = call.labels,
            blocks = call.blocks
        };
        code.Insert(matches[0] + 1, new CodeInstruction(
            System.Reflection.Emit.OpCodes.Call,
            AccessTools.Method(typeof(TerrainPaintUpdates), nameof(Poke))));
        return code;
    }
}
