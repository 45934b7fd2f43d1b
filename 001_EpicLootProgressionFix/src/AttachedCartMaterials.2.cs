/*
 * When AzuCraftyBoxes is loaded, this patches the Player version of its GetNearbyContainers so
 * that the cart in-use check goes to Unavailable instead of Vagon.InUse. The generic method is
 * closed over Player before patching, and a missing type or method throws. The transpiler is given
 * an expected count of 1 and an error message; the rest of the container search stays as it is.
 */
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using BepInEx;
using System.Reflection.Emit;
using System.Reflection;
using System;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Makes AzuCraftyBoxes count only the cart its owner has attached.</summary>
internal static class AttachedCartMaterials
{
	internal static void Initialize(Harmony harmony, ManualLogSource log)
	{
		if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var crafty)) return;
		var boxes = crafty.Instance.GetType().Assembly
			.GetType("AzuCraftyBoxes.Util.Functions.Boxes");
		var target = boxes == null ? null : AccessTools.Method(boxes, "GetNearbyContainers")
			?.MakeGenericMethod(typeof(Player));
		if (target == null) throw new InvalidOperationException("AzuCraftyBoxes' cart material search moved.");
		harmony.Patch(target, transpiler: new HarmonyMethod(typeof(AttachedCartMaterials), nameof(Transpiler)));
		log.LogInfo("AzuCraftyBoxes includes the locally attached cart while retaining its other material access rules.");
	}

	private static List<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
		Transpilers.CallInstead(
			instructions,
			instruction => instruction.Calls(AccessTools.Method(typeof(Vagon), nameof(Vagon.InUse))),
			AccessTools.Method(typeof(AttachedCartMaterials), nameof(Unavailable)),
			1,
			"AzuCraftyBoxes' cart exclusion changed.");

	/// <summary>
	/// A cart counts as unavailable only when it is in use and not attached to the local player. An
	/// unused cart is available, a cart attached to the local player is available, and an in-use
	/// cart with no local player is unavailable.
	/// </summary>
	private static bool Unavailable(Vagon cart)
	{
		var player = Player.m_localPlayer;
		return cart.InUse() && (player == null || !cart.IsAttached(player));
	}
}
