/*
 * Three hooks apply to fireplaces that are pieces. A postfix on Fireplace.Start handles fireplaces
 * as they start. A postfix on SoftReferencePrefabSpawner.SpawnPrefab repeats the work for effects
 * spawned under a fireplace. A transpiler on LightLod's update loop replaces the light-distance
 * read with VisibleDistance.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Built fireplaces keep their meshes and lights at any distance, also for
    // effects that are spawned later.
    [HarmonyPatch(typeof(Fireplace), "Start")]
    internal static class DistantFireEffects
    {
        private static void Postfix(Fireplace __instance) => KeepMeshes(__instance);

        /// <summary>
        /// GetComponentInParent can return null for a spawner outside any fireplace, which is why
        /// null is checked here.
        /// </summary>
        private static void KeepMeshes(Fireplace fire)
        {
            if (fire == null || fire.GetComponent<Piece>() == null
                || ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            LastLod.Keep(fire);
            TorchFogGlow.Apply(fire);
        }

        [HarmonyPatch(typeof(SoftReferencePrefabSpawner), "SpawnPrefab")]
        private static class LoadedEffects
        {
            private static void Postfix(SoftReferencePrefabSpawner __instance) =>
                KeepMeshes(__instance.GetComponentInParent<Fireplace>());
        }

        [HarmonyPatch]
        private static class LightVisibility
        {
            /// <summary>
            /// UpdateLoop is an iterator, so its body is compiled into the enumerator's MoveNext,
            /// and that is what gets patched.
            /// </summary>
            private static MethodBase TargetMethod() =>
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LightLod), "UpdateLoop"));

            // Lights of built fireplaces are not culled by distance.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Transpilers.CallInstead(
                    instructions,
                    instruction => instruction.LoadsField(AccessTools.Field(typeof(LightLod), nameof(LightLod.m_lightDistance))),
                    AccessTools.Method(typeof(LightVisibility), nameof(VisibleDistance)),
                    expected: 1,
                    error: "Valheim's light loop changed; expected one light-distance check.");

            private static float VisibleDistance(LightLod light)
            {
                // The parent lookup runs for every light on every pass of the loop.
                Fireplace fire = light.GetComponentInParent<Fireplace>();
                return fire != null && fire.GetComponent<Piece>() != null
                    ? float.PositiveInfinity : light.m_lightDistance;
            }
        }
    }
}
