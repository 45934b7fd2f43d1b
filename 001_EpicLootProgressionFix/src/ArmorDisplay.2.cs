/*
 * When BetterUI is loaded, this transpiles its inventory armor method so the armor float is
 * formatted with the "0.##" pattern instead of the parameterless ToString. The method is found by
 * reflection, and a missing type or method throws. The transpiler requires exactly one
 * float.ToString() call, pushes the format string just ahead of it and retargets the call to
 * ToString(string).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Adventure = EpicLoot.Adventure;
using Cantor = EpicLoot.MagicItemEffects.Shards;
using Magic = EpicLoot.Magic.MagicItemEffects;
using MagicEffects = EpicLoot.MagicItemEffects;

namespace EpicLootProgressionFix;

/// <summary>Shows BetterUI's inventory armor value with up to two decimals.</summary>
internal static class ArmorDisplay
{
	internal static void Initialize(Harmony harmony)
	{
		if (!PluginIds.TryGet("MK_BetterUI", out var displayPlugin)) return;
		var gui = displayPlugin.Instance.GetType().Assembly.GetType("BetterUI.GameClasses.BetterInventoryGui");
		var target = gui == null ? null : AccessTools.Method(gui, "PatchArmor");
		if (target == null) throw new InvalidOperationException("BetterUI's inventory armor display moved.");
		harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ArmorDisplay), nameof(FormatArmor)));
	}

	private static IEnumerable<CodeInstruction> FormatArmor(IEnumerable<CodeInstruction> instructions)
	{
		var inspected = instructions.ToList();
		var raw = AccessTools.Method(typeof(float), nameof(float.ToString), Type.EmptyTypes);
		var calls = inspected.Where(instruction => instruction.Calls(raw)).ToList();
		if (calls.Count != 1) throw new InvalidOperationException("BetterUI's armor number conversion changed.");
		var call = calls[0];
		// Pushing the string right before the call makes it the call's argument; moving the call's
		// labels onto it keeps any branch to the call from skipping the push. With "0.##", 12.345
		// shows as 12.35 and 10 as 10.
		inspected.Insert(inspected.IndexOf(call), new CodeInstruction(OpCodes.Ldstr, "0.##").MoveLabelsFrom(call));
		call.operand = AccessTools.Method(typeof(float), nameof(float.ToString), new[] { typeof(string) });
		return inspected;
	}
}
