/*
 * Lets building pieces skip their support update while they stay fully grounded on terrain. The
 * prefix skips a run when the piece's cached state is grounded, was taken at the current terrain
 * version, and the piece's m_clearCachedSupport flag is unset. The transpiler sets touchedTerrain
 * when the original update stores its terrain hit, and the postfix caches grounded only with full
 * support. Heightmap changes bump terrainVersion, and ClearCachedSupport resets one piece's
 * version, so either one forces a real update.
 */
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using EpicLoot_UnityLib;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Skips support updates for pieces fully supported by terrain until the terrain or their cached support changes.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
internal static class GroundSupport
{
    sealed class State
    {
        internal bool grounded;
        /// <summary>
        /// -1 marks a state that must be recomputed before the prefix can skip; Cleared sets it
        /// back to -1.
        /// </summary>
        internal int terrain = -1;
    }

    static readonly ConditionalWeakTable<WearNTear, State> States =
        new ConditionalWeakTable<WearNTear, State>();
    static int terrainVersion;
    static bool touchedTerrain;

    static readonly AccessTools.FieldRef<WearNTear, float> Support =
        AccessTools.FieldRefAccess<WearNTear, float>("m_support");
    static readonly AccessTools.FieldRef<WearNTear, bool> ClearsNeighbours =
        AccessTools.FieldRefAccess<WearNTear, bool>("m_clearCachedSupport");
    static readonly Func<WearNTear, float> MaxSupport =
        AccessTools.MethodDelegate<Func<WearNTear, float>>(
            AccessTools.Method(typeof(WearNTear), "GetMaxSupport"));

    static bool Prefix(WearNTear __instance)
    {
        if (States.TryGetValue(__instance, out var state) && state.grounded &&
            state.terrain == terrainVersion && !ClearsNeighbours(__instance))
            return false;

        // Reset before each real run, so the postfix reads only a terrain hit from this call.
        touchedTerrain = false;
        return true;
    }

    static void Postfix(WearNTear __instance, bool __runOriginal)
    {
        // A skipped update leaves the cached state as it was.
        if (!__runOriginal)
            return;
        var state = States.GetOrCreateValue(__instance);
        state.terrain = terrainVersion;
        // A piece that touches terrain but has less than its maximum support, for example 80 of
        // 100, is not cached as grounded and updates again.
        state.grounded = touchedTerrain && Support(__instance) >= MaxSupport(__instance);
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var layer = AccessTools.Field(typeof(WearNTear), "s_terrainLayer");
        var users = Enumerable.Range(0, code.Count).Where(index => code[index].LoadsField(layer)).ToList();
        // Exactly one load of the terrain layer field is required; the first constant 1 after it
        // is taken as the hit flag, and the next instruction must store it to a local.
        var hit = users.Count == 1 ?
            code.FindIndex(users[0], instruction => instruction.opcode == OpCodes.Ldc_I4_1) : -1;
        if (hit < 0 || hit + 1 >= code.Count || !code[hit + 1].IsStloc())
            throw new InvalidOperationException("The game's ground support check changed.");
        // Inserted right after that store, so Touched runs only on the path that sets the hit
        // flag.
        code.Insert(hit + 2, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(GroundSupport), nameof(Touched))));
        return code;
    }

    static void Touched() => touchedTerrain = true;

    [HarmonyPatch(typeof(WearNTear), "ClearCachedSupport")]
    static class Cleared
    {
        /// <summary>Forces the next support update after the cached support is cleared.</summary>
        static void Postfix(WearNTear __instance)
        {
            if (States.TryGetValue(__instance, out var state))
                state.terrain = -1;
        }
    }

    [HarmonyPatch]
    static class TerrainChanged
    {
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods() => new MethodInfo[]
        {
            AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Regenerate)),
            AccessTools.Method(typeof(Heightmap), "OnEnable"),
            AccessTools.Method(typeof(Heightmap), "OnDisable")
        };

        /// <summary>
        /// One increment makes every cached state stale at once, because none of them match the new
        /// version.
        /// </summary>
        static void Prefix() => terrainVersion++;
    }
}
