/*
 * Zeroes the health regeneration multiplier while the Berserker status effect is present. The
 * lowest priority makes this postfix run after the others, so none of them can restore
 * regeneration.
 */
using UnityEngine;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>Stops health regeneration while Berserker is in effect.</summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
internal static class BerserkerRegeneration
{
	private static readonly int Berserker = "BerserkerStatusEffect".GetStableHashCode();

	[HarmonyPriority(Priority.Last)]
	private static void Postfix(SEMan __instance, ref float regenMultiplier)
	{
		if (__instance.HaveStatusEffect(Berserker)) regenMultiplier = 0f;
	}
}
