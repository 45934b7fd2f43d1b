/*
 * Runs KeepMeshes after Fireplace.Start and again after a SoftReferencePrefabSpawner spawns under
 * a fireplace, so late-loaded effects are handled too. Only player-built fireplaces off a
 * dedicated server get LastLod.Keep and torch flames; point lights, including inactive ones, go to
 * SurfaceLighting only once the net view is valid.
 */
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Start))]
internal static class DistantFireEffects
{
    private static void Postfix(Fireplace __instance) => KeepMeshes(__instance);

    private static void KeepMeshes(Fireplace fire)
    {
        if (fire == null
            || fire.GetComponent<Piece>() == null
            || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            return;

        LastLod.Keep(fire);
        // This may run several times for one fire; Apply skips renderers it already tracks.
        DistantTorchFlames.Apply(fire);
        ZNetView nview = fire.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid())
            return;

        foreach (Light light in fire.GetComponentsInChildren<Light>(true))
        {
            if (light.type == LightType.Point)
                SurfaceLighting.Attach(light);
        }
    }

    [HarmonyPatch(typeof(SoftReferencePrefabSpawner), nameof(SoftReferencePrefabSpawner.SpawnPrefab))]
    private static class LoadedEffects
    {
        private static void Postfix(SoftReferencePrefabSpawner __instance) =>
            KeepMeshes(__instance.GetComponentInParent<Fireplace>());
    }
}
