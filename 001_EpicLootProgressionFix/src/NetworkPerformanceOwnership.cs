/*
 * Keeps creature ownership under Network Performance System, whose own ownership handling can
 * leave the game's release loop, and so CreatureOwnership's rewrite of it, unrun. A last-priority
 * postfix on ZDOMan.ReleaseNearbyZDOS, which runs even when a prefix skips the original, applies
 * CreatureOwnership.ApplyRange around the same position and player. Without that mod nothing is
 * patched.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class NetworkPerformanceOwnership
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        // The mod has no tested versions, so its presence alone counts, as for DamageTextRange.
        if (!Chainloader.PluginInfos.ContainsKey(PluginIds.NetworkPerformance)) return;
        harmony.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS)),
            postfix: new HarmonyMethod(typeof(NetworkPerformanceOwnership), nameof(Reassign)) { priority = Priority.Last });
    }

    private static void Reassign(ZDOMan __instance, Vector3 refPosition, long uid) =>
        CreatureOwnership.ApplyRange(__instance, refPosition, uid);
}
