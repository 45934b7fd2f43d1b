/*
 * Rewrites the set marker check in EpicLoot's two background routines, replacing their one
 * IsSetItem call with IsMagicSetItem. The replacement must take the same arguments, and
 * CallInstead fails the patch unless it finds exactly one such call.
 */
using EpicLoot;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class EpicLootSetMarkers
{
    /// <summary>
    /// Both methods receive the same transpiler.
    /// </summary>
    private static IEnumerable<MethodBase?> TargetMethods()
    {
        yield return AccessTools.Method(typeof(API), nameof(API.ApplyMagicItemBackground));
        yield return AccessTools.Method(typeof(ItemBackgroundHelper), nameof(ItemBackgroundHelper.UpdateIconSetMarker));
    }

    // Show the set marker only where EpicLoot's magic set item check passes.
    private static List<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => Transpilers.CallInstead(
        instructions, instruction => instruction.Calls(AccessTools.Method(typeof(ItemDataExtensions), nameof(ItemDataExtensions.IsSetItem))),
        AccessTools.Method(typeof(ItemDataExtensions), nameof(ItemDataExtensions.IsMagicSetItem)),
        occurrences: 1, fallback: "EpicLoot's set marker check changed.");
}
