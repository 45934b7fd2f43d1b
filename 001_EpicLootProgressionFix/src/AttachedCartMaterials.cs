/*
 * When AzuCraftyBoxes is loaded, its container search for Component is rewritten so that its
 * checks of whether a cart is in use call Unavailable instead. That keeps busy carts excluded
 * except the one attached to the local player. If the search method cannot be found,
 * initialization throws instead of continuing unpatched.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix;

// AzuCraftyBoxes skips every cart that is in use, including the one the local player is pulling.
// Keep its other material access rules and treat only the locally attached cart as available.
internal static class AttachedCartMaterials
{
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        // Without the plugin, nothing is patched.
        if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var boxes)) return;
        var assembly = boxes.Instance.GetType().Assembly;
        var functions = assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes");
        // The patch targets the generic method closed over Component.
        MethodInfo method = functions is null ? null : AccessTools.Method(functions, "GetNearbyContainers")?
            .MakeGenericMethod(typeof(Component));
        if (method is null) throw new InvalidOperationException("AzuCraftyBoxes' cart material search moved.");
        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(AttachedCartMaterials),
            nameof(Transpiler)));
        log.LogInfo("AzuCraftyBoxes includes the locally attached cart while retaining its other material access rules.");
    }

    private static List<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(Vagon), nameof(Vagon.InUse))),
            AccessTools.Method(typeof(AttachedCartMaterials), nameof(Unavailable)), 1,
            "AzuCraftyBoxes' cart exclusion changed.");
    }

    private static bool Unavailable(Vagon cart)
    {
        var player = Player.m_localPlayer;
        // With no local player this answers exactly like InUse; otherwise a cart in use stays
        // excluded unless the local player is the one attached.
        return cart.InUse() && (player == null || !cart.IsAttached(player));
    }
}
