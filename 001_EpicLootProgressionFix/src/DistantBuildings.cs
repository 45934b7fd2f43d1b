/*
 * Widens the far-object search. A transpiler replaces each ZDO.Distant read in
 * ZDOMan.FindDistantObjects with IsFarVisible, which also admits player-built pieces, terrain
 * edits, creatures and ice surfaces. Each prefab hash is classified once, from its components and
 * name, and the result is cached. While ZNetScene.CreateDestroyObjects runs, the creating flag
 * narrows the answer: a dedicated server keeps only natively distant objects, and terrain and
 * pieces need a loaded zone unless they are already created.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindDistantObjects))]
internal static class DistantBuildings
{
    private static readonly Dictionary<int, Kind> PrefabKinds = new();
    /// <summary>
    /// Set only for the span of CreateDestroyObjects; Finalizer clears it even when that method
    /// throws, so it cannot stay stuck true.
    /// </summary>
    private static bool creating;

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    private static class Creation
    {
        private static void Prefix() => creating = true;

        private static void Finalizer() => creating = false;
    }

    /// <summary>
    /// Exactly one Distant getter call is expected; the count and message go to CallInstead for
    /// when the method body no longer matches.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions
    ) => Transpilers.CallInstead(
        instructions,
        instruction => instruction.Calls(AccessTools.PropertyGetter(typeof(ZDO), nameof(ZDO.Distant))),
        AccessTools.Method(typeof(DistantBuildings), nameof(IsFarVisible)),
        1,
        $"Valheim's far object search changed; expected one far-visible check."
    );

    internal static bool IsFarVisible(ZDO zdo)
    {
        if (zdo.Distant)
            return true;
        if (creating && ZNet.instance.IsDedicated())
            return false;

        int prefabID = zdo.GetPrefab();
        // A missing prefab is cached as Other, but a missing ZNetScene returns false without
        // caching, so the lookup is retried later.
        if (!PrefabKinds.TryGetValue(prefabID, out Kind kind))
        {
            if (ZNetScene.instance == null)
                return false;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabID);
            kind = prefab == null ? Kind.Other : Classify(prefab);
            PrefabKinds[prefabID] = kind;
        }

        if (kind == Kind.Terrain)
            return !creating || ZoneSystem.instance.IsZoneLoaded(zdo.GetSector());
        if (kind is Kind.Creature or Kind.Ice)
            return true;
        // Pieces qualify only with a nonzero s_creator; during creation they also need to be
        // Created already or to sit in a loaded zone.
        return kind == Kind.Piece
            && zdo.GetLong(ZDOVars.s_creator, 0L) != 0L
            && (!creating || zdo.Created || ZoneSystem.instance.IsZoneLoaded(zdo.GetSector()));
    }

    /// <summary>
    /// Checks run in order, so a prefab with both a TerrainModifier and a Piece counts as Terrain.
    /// </summary>
    private static Kind Classify(GameObject prefab)
    {
        if (prefab.GetComponent<TerrainComp>() != null || prefab.GetComponent<TerrainModifier>() != null)
            return Kind.Terrain;
        if (prefab.GetComponent<BaseAI>() != null || prefab.GetComponent<Leviathan>() != null)
            return Kind.Creature;
        if (IsIceSurface(prefab.name))
            return Kind.Ice;
        return prefab.GetComponent<Piece>() != null ? Kind.Piece : Kind.Other;
    }

    internal static bool CanBeFarVisible(GameObject prefab) => Classify(prefab) != Kind.Other;

    private static bool IsIceSurface(string name) =>
        name.StartsWith("IceShelf_", StringComparison.Ordinal)
        || name.StartsWith("IceShore", StringComparison.Ordinal)
        || name.StartsWith("IcePond_", StringComparison.Ordinal)
        || name.StartsWith("IceWall", StringComparison.Ordinal)
        || name.StartsWith("IceShard_", StringComparison.Ordinal)
        || name.StartsWith("ice_rock", StringComparison.Ordinal);

    private enum Kind
    {
        Other,
        Piece,
        Terrain,
        Creature,
        Ice
    }
}
