/*
 * Gates the Ashlands ocean tutorial on a key in the local player's custom data. A FixedUpdate
 * postfix sets the key once the player is in the water or on a floating ship where the ocean
 * gradient is not negative. A ShowTutorial prefix checks for that key and suppresses only this
 * tutorial.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Records, per local character, the first time it is in the Ashlands ocean, either in the water
/// or on a floating ship. The Ashlands ocean tutorial is shown only after that encounter.
/// </summary>
[HarmonyPatch]
internal static class PersonalBoilingWaters
{
    private const string TutorialName = "ashlandsocean";
    private const string EncounterKey = "valheim.epiclootprogressionfix.ashlands-ocean";

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    private static void RecordEncounter(Player __instance)
    {
        // Checks stop once the key exists or the tutorial was already seen. A negative gradient
        // means the player is outside the Ashlands ocean.
        if (__instance != Player.m_localPlayer || __instance.IsDead() || __instance.m_customData.ContainsKey(EncounterKey)
            || __instance.HaveSeenTutorial(TutorialName)
            || WorldGenerator.GetAshlandsOceanGradient(__instance.transform.position) < 0f) return;
        if (__instance.InWater() || OnFloatingBoat())
            __instance.m_customData[EncounterKey] = "1";
    }

    private static bool OnFloatingBoat()
    {
        Ship ship = Ship.GetLocalShip();
        if (ship == null) return false;
        Vector3 center = ship.GetComponent<Rigidbody>().worldCenterOfMass;
        float oceanHeight = Floating.GetLiquidLevel(center, 1f, LiquidType.Water);
        // The ship counts as floating when its center of mass, measured above the water level and
        // less its offset, is at most m_disableLevel.
        return center.y - oceanHeight - ship.m_waterLevelOffset <= ship.m_disableLevel;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.ShowTutorial))]
    private static bool PersonalWarning(Player __instance, string name)
    {
        // Other tutorials and other players run ShowTutorial unchanged.
        if (name != TutorialName || __instance != Player.m_localPlayer) return true;
        // The check runs at once, so a tutorial requested in the same frame as the encounter can
        // still show.
        RecordEncounter(__instance);
        // The tutorial stays hidden until the encounter has been recorded.
        return __instance.m_customData.ContainsKey(EncounterKey);
    }
}
