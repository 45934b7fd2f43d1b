/*
 * Keeps a shared flag, Repeated, true while OnHit runs for an Aoe that was set up with a hit and
 * with attack settings. Setup marks such instances in a weak table. The OnHit prefix reads that
 * mark and saves the previous value, and the finalizer restores it even when OnHit throws or
 * nests.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class AreaSkillRoll
{
    internal static bool Repeated;
    private static readonly object Copied = new();
    private static readonly ConditionalWeakTable<Aoe, object> CopiedHits = new();

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    [HarmonyPostfix]
    private static void RememberHit(Aoe __instance, HitData hitData)
    {
        // Clearing first stops an Aoe that is set up again from keeping an earlier mark.
        CopiedHits.Remove(__instance);
        if (hitData != null && __instance.m_useAttackSettings)
            CopiedHits.Add(__instance, Copied);
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    [HarmonyPrefix]
    private static void BeginHit(Aoe __instance, out bool __state)
    {
        __state = Repeated;
        Repeated = CopiedHits.TryGetValue(__instance, out _);
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    [HarmonyFinalizer]
    private static void EndHit(bool __state) => Repeated = __state;
}
