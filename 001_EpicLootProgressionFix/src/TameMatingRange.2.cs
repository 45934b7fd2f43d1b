/*
 * Widens the mate search range once per tameable creature: three times for Moose, twice for
 * others.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Procreation), "Awake")]
    internal static class TameMatingRange
    {
        /// <summary>
        /// Weak table marking instances already widened, so a repeated Awake cannot multiply twice.
        /// </summary>
        static readonly ConditionalWeakTable<Procreation, Applied> Instances = new ConditionalWeakTable<Procreation, Applied>();
        sealed class Applied { }
        static void Postfix(Procreation __instance)
        {
            if (!__instance.GetComponent<Character>() || !__instance.GetComponent<Tameable>()
                || Instances.TryGetValue(__instance, out _)) return;
            __instance.m_partnerCheckRange *=
                Utils.GetPrefabName(__instance.gameObject) == "Moose" ? 3f : 2f;
            Instances.Add(__instance, new Applied());
        }
    }
}
