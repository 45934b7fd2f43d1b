/*
 * Changes the pickable prefab assets once ZNetScene has its prefab list, so every pickable later
 * created from them carries the changes. Each point light, including those on inactive children,
 * gets SurfaceLighting attached. Particle systems set to always simulate are switched to pause
 * while culled; systems with any other culling mode are left as they are.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Attaches surface lighting to the point lights of every pickable prefab
    /// and lets their always-simulating particle systems pause when culled.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class PickableLights
    {
        /// <summary>
        /// Last priority lets other postfixes on ZNetScene.Awake add their pickable prefabs before
        /// this one walks the list.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            IEnumerable<GameObject> pickables = __instance.m_prefabs.Where(prefab =>
                prefab && prefab.GetComponent<Pickable>());
            foreach (GameObject pickable in pickables)
            {
                foreach (Light light in pickable.GetComponentsInChildren<Light>(true)
                    .Where(light => light.type == LightType.Point))
                    SurfaceLighting.Attach(light);
                foreach (ParticleSystem particles in pickable.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    if (main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate)
                        main.cullingMode = ParticleSystemCullingMode.Pause;
                }
            }
        }
    }
}
