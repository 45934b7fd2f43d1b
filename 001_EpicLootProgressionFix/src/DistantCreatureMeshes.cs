/*
 * After each BaseAI or Leviathan Awake, passes the component to LastLod.Keep on any peer that is
 * not a dedicated server, including before ZNet exists.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class DistantCreatureMeshes
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(BaseAI), nameof(BaseAI.Awake));
        yield return AccessTools.Method(typeof(Leviathan), nameof(Leviathan.Awake));
    }

    private static void Postfix(Component __instance)
    {
        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
            LastLod.Keep(__instance);
    }
}
