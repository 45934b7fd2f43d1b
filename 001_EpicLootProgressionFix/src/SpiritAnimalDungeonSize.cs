/*
 * Hooks keep a spirit's saved size out of interiors in two ways. Writing a spirit record into a
 * ZDO positioned indoors strips the size vector. During a spawn-point search by a player standing
 * indoors, record lookups of that size key report it missing. A static flag, set in the search's
 * prefix and cleared in its finalizer, tells the lookup hook when to act.
 */
using System;
using System.Reflection;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Spirits called indoors keep no saved size, and none is read back while spawning indoors.
internal static class SpiritAnimalDungeonSize
{
    /// <summary>
    /// This is true only between TryFindSpawnPoint's prefix and its finalizer.
    /// </summary>
    private static bool measuringIndoors;

    /// <summary>
    /// The ZDO removal and the lookup filter both compare against this one hash.
    /// </summary>
    internal static readonly int SizeKey = "SLS_SIZE".GetStableHashCode();

    internal static readonly Type Record = AccessTools.Inner(typeof(SpiritAnimal), "SpiritRecord");

    // A record written inside an interior drops its size.
    [HarmonyPatch]
    private static class NewSpirit
    {
        /// <summary>
        /// The record type is nested, so its WriteTo is found by name and its ZDO parameter type.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(Record, "WriteTo", new[] { typeof(ZDO) });

        private static void Postfix(ZDO zdo)
        {
            // The position checked is the ZDO's, so a record written outdoors keeps its size.
            if (Character.InInterior(zdo.GetPosition())) zdo.RemoveVec3(SizeKey);
        }
    }

    // The spawn search notes whether the player stands indoors.
    [HarmonyPatch(typeof(SpiritAnimal), "TryFindSpawnPoint")]
    private static class SpawnSpace
    {
        private static void Prefix(Player player)
        {
            measuringIndoors = Character.InInterior(player.transform.position);
        }

        private static void Finalizer()
        {
            // The finalizer clears the flag even if the search throws, so lookups outside the
            // search still see saved sizes.
            measuringIndoors = false;
        }
    }

    // Indoors the saved size reads as missing.
    [HarmonyPatch]
    private static class SavedSize
    {
        private static MethodBase TargetMethod() => AccessTools.Method(Record, "TryGetVec3");

        private static void Postfix(int hash, ref Vector3 value, ref bool __result)
        {
            // Other keys, and any call outside an indoor search, keep the original result.
            if (!measuringIndoors || hash != SizeKey) return;
            // Both the out value and the result are overwritten, so an indoor lookup of the size
            // returns false with a zero vector.
            value = Vector3.zero;
            __result = false;
        }
    }
}
