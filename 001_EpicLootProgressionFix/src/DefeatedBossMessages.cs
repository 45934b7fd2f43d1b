/*
 * Harmony prefixes blank a boss's spawn, alert or death message on its instance just before it
 * would be used, and only once the boss's defeat key exists, so a boss still undefeated keeps all
 * three.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Silences a boss's spawn, alert and death messages once the world key its defeat sets is present.
[HarmonyPatch]
static class DefeatedBossMessages
{
    /// <summary>
    /// Counts as not defeated when the character is missing, sets no defeat key, or no ZoneSystem
    /// exists yet.
    /// </summary>
    static bool Defeated(Character boss) => boss != null && !string.IsNullOrEmpty(boss.m_defeatSetGlobalKey) &&
        ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(boss.m_defeatSetGlobalKey);

    [HarmonyPatch(typeof(BaseAI), "Awake"), HarmonyPrefix]
    static void QuietArrival(BaseAI __instance)
    {
        if (!string.IsNullOrEmpty(__instance.m_spawnMessage) && Defeated(__instance.GetComponent<Character>()))
            __instance.m_spawnMessage = "";
    }

    // Only the change from not alerted to alerted shows the message.
    [HarmonyPatch(typeof(BaseAI), "SetAlerted"), HarmonyPrefix]
    static void QuietAlert(BaseAI __instance, bool alert)
    {
        // The field is blanked on the instance, so later alerts of this boss stay silent too.
        if (alert && !__instance.IsAlerted() && !string.IsNullOrEmpty(__instance.m_alertedMessage) && Defeated(__instance.GetComponent<Character>()))
            __instance.m_alertedMessage = "";
    }

    // Clear the BaseAI death message before Character.OnDeath shows it.
    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    static void QuietDeath(Character __instance)
    {
        var creature = __instance.GetBaseAI();
        if (creature != null && !string.IsNullOrEmpty(creature.m_deathMessage) && Defeated(__instance)) creature.m_deathMessage = "";
    }
}
