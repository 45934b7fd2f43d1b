/*
 * Before a LightLod wakes, sets the Light range of snow lanterns, found by their parent
 * Fireplace's name, to the configured radius.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(LightLod), nameof(LightLod.Awake))]
internal static class SnowLanternLight
{
    private static void Prefix(LightLod __instance)
    {
        if (__instance.GetComponentInParent<Fireplace>()?.m_name != "$piece_snowlantern") return;
        __instance.GetComponent<Light>().range = Plugin.SnowLanternLightRadius.Value;
    }
}
