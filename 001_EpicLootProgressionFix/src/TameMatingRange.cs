/*
 * Widens the partner search for tame breeding creatures and scales both breeding ranges by
 * creature size. The Awake postfix multiplies the partner range once per Procreation instance, and
 * a weak table records which instances were changed so that a repeated Awake does not compound the
 * change. Procreate's reads of both ranges go through Scaled, which leaves unrecorded instances
 * unchanged.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class TameMatingRange
{
    private sealed class Applied { }
    private static readonly ConditionalWeakTable<Procreation, Applied> Instances = new();

    [HarmonyPatch(typeof(Procreation), "Awake"), HarmonyPostfix]
    private static void Postfix(Procreation __instance)
    {
        // Only creatures that have both Character and Tameable are changed, each only once.
        if (!__instance.GetComponent<Character>() || !__instance.GetComponent<Tameable>()
            || Instances.TryGetValue(__instance, out _)) return;

        // A partner range of 4 becomes 8, or 12 for the Moose prefab; the population range is not
        // multiplied.
        __instance.m_partnerCheckRange *= Utils.GetPrefabName(__instance.gameObject) == "Moose" ? 3f : 2f;
        Instances.Add(__instance, new Applied());
    }

    private static float CurrentRange(Procreation breeding) => Scaled(breeding, breeding.m_partnerCheckRange);
    private static float PopulationRadius(Procreation breeding) => Scaled(breeding, breeding.m_totalCheckRange);

    /// <summary>
    /// A non-positive range, an unrecorded instance, a missing scene or a zero prefab scale returns
    /// the baseline unchanged. Example: prefab scale 1, instance scale 1.5 and range 8 give 12. Max
    /// keeps the result above zero.
    /// </summary>
    private static float Scaled(Procreation breeding, float baseline)
    {
        if (baseline <= 0f || !Instances.TryGetValue(breeding, out _) || !ZNetScene.instance) return baseline;

        GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(breeding.gameObject));
        if (!prefab || prefab.transform.lossyScale.x == 0f) return baseline;

        float scale = Mathf.Abs(breeding.transform.lossyScale.x / prefab.transform.lossyScale.x);
        return Mathf.Max(float.Epsilon, baseline * scale);
    }

    // Procreate reads each range twice: the partner search uses the breeding range,
    // the population count uses the population radius.
    [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Distances(IEnumerable<CodeInstruction> instructions) =>
        instructions
            .CallInstead(instruction => instruction.LoadsField(AccessTools.Field(typeof(Procreation), "m_partnerCheckRange")),
                         AccessTools.Method(typeof(TameMatingRange), nameof(CurrentRange)), occurrences: 2,
                         fallback: "The two native partner-distance checks changed.")
            .CallInstead(instruction => instruction.LoadsField(AccessTools.Field(typeof(Procreation), "m_totalCheckRange")),
                         AccessTools.Method(typeof(TameMatingRange), nameof(PopulationRadius)), occurrences: 2,
                         fallback: "The two native population-distance checks changed.");
}
