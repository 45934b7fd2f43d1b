/*
 * Harmony patches two EpicLoot area damage methods so that their target loops go over a snapshot
 * of the character list instead of the live list. TargetMethods resolves both methods and throws
 * if either is gone. The transpiler then swaps the single GetAllCharacters call for Targets, which
 * copies the list, so changes to the live list during the loop do not touch the iteration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System;
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>Makes the area burst searches iterate a copy of the live character list.</summary>
[HarmonyPatch]
internal static class AreaBurstTargets
{
	private static IEnumerable<MethodBase> TargetMethods()
	{
		var methods = new[]
		{
			AccessTools.Method(typeof(EpicLoot.src.Magic.MagicItemEffects.Helpers.DamageInRadius),
				nameof(EpicLoot.src.Magic.MagicItemEffects.Helpers.DamageInRadius.DamageEnemiesInRadius)),
			AccessTools.Method(typeof(EpicLoot.MagicItemEffects.Shards.EikthyrShockingCharge),
				"DamageEnemiesInCone")
		};
		if (methods.Any(method => method == null)) throw new InvalidOperationException("EpicLoot's area burst damage moved.");
		return methods;
	}

	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		var live = AccessTools.Method(typeof(Character), nameof(Character.GetAllCharacters));
		var found = instructions.ToList();
		// Exactly one call must be present; zero or several means the loop's shape changed, so
		// patching stops rather than guessing which call to swap.
		if (found.Count(instruction => instruction.Calls(live)) != 1)
			throw new InvalidOperationException("EpicLoot's area burst target loop changed.");
		found.Single(instruction => instruction.Calls(live)).operand =
			AccessTools.Method(typeof(AreaBurstTargets), nameof(Targets));
		return found;
	}

	private static List<Character> Targets() => new(Character.GetAllCharacters());
}
