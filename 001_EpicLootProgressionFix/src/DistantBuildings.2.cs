/*
 * Rewrites ZDOMan.FindDistantObjects so that its single ZDO.Distant check calls IsFarVisible
 * instead. Prefab kinds are classified from components and name prefixes, and cached by prefab
 * hash. The nested Creation patch sets the shared creating flag while
 * ZNetScene.CreateDestroyObjects runs, which narrows what counts as far visible during that call.
 * CanBeFarVisible exposes the same classification to other code.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Player-built pieces, terrain edits, creatures and ice surfaces count as
    // far visible in the distant object search.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindDistantObjects))]
    internal static class DistantBuildings
    {
        private static bool creating;
        /// <summary>
        /// The cache is keyed by prefab hash and never cleared. Unknown prefabs are cached as
        /// Other, but nothing is cached while ZNetScene is missing.
        /// </summary>
        private static readonly Dictionary<int, Kind> PrefabKinds = new Dictionary<int, Kind>();

        private enum Kind
        {
            Other,
            Piece,
            Terrain,
            Creature,
            Ice
        }

        /// <summary>
        /// The Distant getter takes a ZDO and returns a bool, as IsFarVisible does, so the
        /// replacement leaves the stack unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(AccessTools.PropertyGetter(typeof(ZDO), nameof(ZDO.Distant))),
                AccessTools.Method(typeof(DistantBuildings), nameof(IsFarVisible)),
                expected: 1,
                error: "Valheim's far object search changed; expected one far-visible check.");

        internal static bool IsFarVisible(ZDO zdo)
        {
            // Natively distant objects pass before any lookup or cache work.
            if (zdo.Distant) return true;

            // A dedicated server creates only natively distant objects.
            if (creating && ZNet.instance.IsDedicated()) return false;

            int prefab = zdo.GetPrefab();
            if (!PrefabKinds.TryGetValue(prefab, out Kind kind))
            {
                if (ZNetScene.instance == null) return false;
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                kind = prefabObject == null ? Kind.Other : Classify(prefabObject);
                PrefabKinds[prefab] = kind;
            }
            if (kind == Kind.Terrain)
            {
                // Terrain edits are created only in loaded zones.
                return !creating || ZoneSystem.instance.IsZoneLoaded(zdo.GetSector());
            }
            if (kind == Kind.Creature || kind == Kind.Ice) return true;

            // Only player-built pieces; while creating, only already created
            // ones or those in loaded zones.
            return kind == Kind.Piece && zdo.GetLong(ZDOVars.s_creator, 0L) != 0 && (!creating || zdo.Created || ZoneSystem.instance.IsZoneLoaded(zdo.GetSector()));
        }

        /// <summary>
        /// The checks run in order, so a prefab with both a Piece and a TerrainModifier counts as
        /// Terrain, and one with a BaseAI counts as Creature.
        /// </summary>
        private static Kind Classify(GameObject prefab)
        {
            if (prefab.GetComponent<TerrainComp>() != null || prefab.GetComponent<TerrainModifier>() != null) return Kind.Terrain;
            if (prefab.GetComponent<BaseAI>() != null || prefab.GetComponent<Leviathan>() != null) return Kind.Creature;
            if (IsIceSurface(prefab.name)) return Kind.Ice;
            return prefab.GetComponent<Piece>() != null ? Kind.Piece : Kind.Other;
        }

        internal static bool CanBeFarVisible(GameObject prefab) =>
            Classify(prefab) != Kind.Other;

        private static bool IsIceSurface(string name) =>
            name.StartsWith("IceShelf_", StringComparison.Ordinal) || name.StartsWith("IceShore", StringComparison.Ordinal)
            || name.StartsWith("IcePond_", StringComparison.Ordinal) || name.StartsWith("IceWall", StringComparison.Ordinal)
            || name.StartsWith("IceShard_", StringComparison.Ordinal) || name.StartsWith("ice_rock", StringComparison.Ordinal);

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class Creation
        {
            /// <summary>
            /// Between this prefix and the finalizer, IsFarVisible applies the stricter creation
            /// rules.
            /// </summary>
            private static void Prefix() => creating = true;
            /// <summary>
            /// The finalizer runs even if CreateDestroyObjects throws, so the flag cannot stay set.
            /// </summary>
            private static void Finalizer() => creating = false;
        }
    }
}
