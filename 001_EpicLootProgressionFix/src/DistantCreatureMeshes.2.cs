/*
 * A postfix on the Awake methods of BaseAI and Leviathan passes each new creature component to
 * LastLod.Keep, except on a dedicated server.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class DistantCreatureMeshes
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BaseAI), "Awake");
            yield return AccessTools.Method(typeof(Leviathan), "Awake");
        }

        private static void Postfix(Component __instance)
        {
            // A dedicated server renders nothing.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated()) LastLod.Keep(__instance);
        }
    }
}
