/*
 * Sets the Gjall prefab's remembered original mass and its Rigidbody mass to the configured base
 * mass after each Character.Awake.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;
// Character.Awake assigns the prefab constant after Earthbound's own Awake
// starters remember whatever scale its grown clone already had.
[HarmonyPatch(typeof(Character), "Awake")]
internal static class GjallMass
{
    [HarmonyPostfix]
    private static void Initialized(Character __instance)
    {
        if (Utils.GetPrefabName(__instance.gameObject) != "Gjall") return;
        // Writing through the FieldRef sets the private m_originalMass itself.
        OriginalMass(__instance) = Plugin.GjallBaseMass.Value;
        __instance.GetComponent<Rigidbody>().mass = Plugin.GjallBaseMass.Value;
    }

    private static readonly AccessTools.FieldRef<Character, float> OriginalMass =
        AccessTools.FieldRefAccess<Character, float>("m_originalMass");
}
