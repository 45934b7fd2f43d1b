/*
 * When the terrain check moves a cart, transforms are synced so physics sees the new position at
 * once; the prefix records the position beforehand for the comparison.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Floating), nameof(Floating.TerrainCheck))]
static class CartTerrainRecovery
{
    private static void Prefix(Floating __instance, out Vector3 __state)
    {
        __state = __instance.transform.position;
    }

    private static void Postfix(Floating __instance, Vector3 __state)
    {
        if (__instance.transform.position != __state &&
          __instance.GetComponent<Vagon>())
        {
            Physics.SyncTransforms();
        }
    }
}
