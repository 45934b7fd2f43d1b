/*
 * Patches SEMan's internal status-effect add with a prefix and a postfix. When the add resets the
 * timer, the prefix records an already running effect whose name starts with GP_ and that has a
 * character. The postfix then shows that effect's start message again and triggers its start
 * effects through a delegate that Initialize binds once.
 */
namespace EpicLootProgressionFix;

using System;
using HarmonyLib;
using UnityEngine;

// Replays a running Forsaken Power's start message and effects after the original call
// adds it again with a reset timer.
internal static class ForsakenPowerRefresh
{
	static Action<StatusEffect> triggerStartEffects;

	/// <summary>
	/// The __state name makes Harmony pass the found effect from the prefix to the postfix. Adds
	/// without resetTime, and effects without a character, leave it null.
	/// </summary>
	static void FindRunningPower(SEMan __instance, int nameHash, bool resetTime, out StatusEffect __state)
	{
		__state = null;
		if (!resetTime)
			return;
		var power = __instance.GetStatusEffect(nameHash);
		if (power && power.name.StartsWith("GP_", StringComparison.Ordinal) && power.m_character)
			__state = power;
	}

	static void ReplayActivation(StatusEffect __state)
	{
		if (!__state)
			return;
		if (!string.IsNullOrEmpty(__state.m_startMessage))
			__state.m_character.Message(__state.m_startMessageType, __state.m_startMessage);
		// The delegate is unset until Initialize runs, so Initialize has to come before any
		// patched add.
		triggerStartEffects(__state);
	}

	internal static void Initialize(IntegrationPatches harmony)
	{
		triggerStartEffects = AccessTools.MethodDelegate<Action<StatusEffect>>(
			AccessTools.Method(typeof(StatusEffect), nameof(StatusEffect.TriggerStartEffects)));
		harmony.Patch(
			AccessTools.Method(typeof(SEMan), nameof(SEMan.Internal_AddStatusEffect)),
			prefix: new HarmonyMethod(typeof(ForsakenPowerRefresh), nameof(FindRunningPower)),
			postfix: new HarmonyMethod(typeof(ForsakenPowerRefresh), nameof(ReplayActivation)));
	}
}
