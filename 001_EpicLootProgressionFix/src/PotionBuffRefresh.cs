/*
 * Lets the player consume an item again while an active long-lasting effect with the same name or
 * category is in its final stretch, and carries the time left into the new effect. Initialize
 * patches Player.CanConsumeItem so its two blocking checks call BlockedBySameEffect and
 * BlockedByCategory. It also routes every place that adds the consumed effect through AddFresh:
 * Player.ConsumeItem and, when available, Multi User Chest's chest consume response. The check and
 * the add share Refreshable, whose window comes from the BuffRefreshWindowPercent setting, so both
 * agree on which effects may be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>Refreshes lasting consumable effects shortly before expiry, keeping the time that was left.</summary>
internal static class PotionBuffRefresh
{
	internal static void Initialize(IntegrationPatches harmony)
	{
		harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.CanConsumeItem)),
			transpiler: new HarmonyMethod(typeof(PotionBuffRefresh), nameof(AllowRefresh)));
		harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.ConsumeItem)),
			transpiler: new HarmonyMethod(typeof(PotionBuffRefresh), nameof(ReplaceRefreshed)));
		// Multi User Chest is patched only when it is installed and passed the version check in
		// PluginIds.
		if (!PluginIds.TryGet(PluginIds.MultiUserChest, out BepInEx.PluginInfo plugin))
			return;
		Assembly plugins = plugin.Instance.GetType().Assembly;
		// GetType with true throws if a type is missing. A missing method instead yields null,
		// which is reported below.
		MethodInfo original = AccessTools.Method(plugins.GetType("MultiUserChest.InventoryHandler", true),
			"RPC_RequestItemConsumeResponse", new[] { plugins.GetType("MultiUserChest.RequestConsumeResponse", true) });
		if (original == null)
			throw new InvalidOperationException("MultiUserChest's chest drink moved.");
		harmony.Patch(original, transpiler: new HarmonyMethod(typeof(PotionBuffRefresh), nameof(ReplaceRefreshed)));
	}

	/// <summary>
	/// An effect counts as lasting when it has a time limit and, if it is an SE_Stats, restores no
	/// health, stamina or eitr. Restoring effects are therefore never refreshed early.
	/// </summary>
	internal static bool Lasting(StatusEffect effect) => effect.m_ttl > 0f &&
		(!(effect is SE_Stats stats) || (stats.m_healthUpFront <= 0f && stats.m_healthOverTime <= 0f && stats.m_staminaUpFront <= 0f &&
		 stats.m_staminaOverTime <= 0f && stats.m_eitrUpFront <= 0f && stats.m_eitrOverTime <= 0f));

	private static bool Refreshable(StatusEffect active)
	{
		float percent = Plugin.BuffRefreshWindowPercent.Value;
		// For example, with percent 10 and m_ttl 600, the effect becomes refreshable once 60
		// seconds or less remain. A setting of 0 or below disables refreshing.
		return percent > 0f && Lasting(active) && active.GetRemaningTime() <= active.m_ttl * percent / 100f;
	}

	/// <summary>
	/// Matches effects with the same name, or any effect sharing the drink's category when that
	/// category is not empty.
	/// </summary>
	private static IEnumerable<StatusEffect> Conflicts(SEMan effects, StatusEffect drink) => effects.GetStatusEffects()
		.Where(active => active.NameHash() == drink.NameHash() || (drink.m_category.Length > 0 && active.m_category == drink.m_category));

	private static IEnumerable<CodeInstruction> AllowRefresh(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> code = instructions.ToList();
		MethodInfo same = AccessTools.Method(typeof(SEMan), nameof(SEMan.HaveStatusEffect), new[] { typeof(int) });
		MethodInfo category = AccessTools.Method(typeof(SEMan), nameof(SEMan.HaveStatusEffectCategory));
		FieldInfo categoryField = AccessTools.Field(typeof(StatusEffect), nameof(StatusEffect.m_category));
		List<CodeInstruction> sameChecks = code.Where(instruction => instruction.Calls(same)).ToList();
		// The category check is recognized by the load of m_category just before the call. The
		// index > 0 guard avoids reading before the first instruction.
		List<CodeInstruction> categoryChecks = code.Where((instruction, index) => instruction.Calls(category) && index > 0 && code[index - 1].LoadsField(categoryField)).ToList();
		if (sameChecks.Count != 1 || categoryChecks.Count != 1)
			throw new InvalidOperationException("The game's consumable effect checks changed.");
		// The replacement is a static call taking the same SEMan and int that the instance call
		// consumed, so the stack is unchanged.
		sameChecks[0].opcode = OpCodes.Call;
		sameChecks[0].operand = AccessTools.Method(typeof(PotionBuffRefresh), nameof(BlockedBySameEffect));
		CodeInstruction drink = code[code.IndexOf(categoryChecks[0]) - 1];
		// Turning the m_category load into a no-op leaves the StatusEffect itself on the stack, so
		// BlockedByCategory receives the drink rather than its category string.
		drink.opcode = OpCodes.Nop;
		drink.operand = null;
		categoryChecks[0].opcode = OpCodes.Call;
		categoryChecks[0].operand = AccessTools.Method(typeof(PotionBuffRefresh), nameof(BlockedByCategory));
		return code;
	}

	private static bool BlockedBySameEffect(SEMan effects, int nameHash)
	{
		StatusEffect active = effects.GetStatusEffect(nameHash);
		// Blocks only when an effect with that hash is active and not yet inside the refresh
		// window.
		return active != null && !Refreshable(active);
	}

	private static bool BlockedByCategory(SEMan effects, StatusEffect drink)
	{
		if (drink.m_category.Length == 0)
			return false;
		List<StatusEffect> sameCategory = effects.GetStatusEffects().Where(active => active.m_category == drink.m_category).ToList();
		if (sameCategory.Count == 0)
			return false;
		// Blocks when the drink itself isn't lasting, or when any active effect in its category is
		// still outside the window. Every one of them must be refreshable.
		return !Lasting(drink) || !sameCategory.All(Refreshable);
	}

	private static IEnumerable<CodeInstruction> ReplaceRefreshed(IEnumerable<CodeInstruction> instructions)
	{
		// The AddStatusEffect overload is matched by its full parameter list. AddFresh mirrors
		// that list with the SEMan placed first as the former instance.
		return Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(typeof(SEMan), nameof(SEMan.AddStatusEffect),
			new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })),
			AccessTools.Method(typeof(PotionBuffRefresh), nameof(AddFresh)), 1, "A consumable's effect is added differently.");
	}

	private static StatusEffect AddFresh(SEMan effects, StatusEffect drink, bool resetTime, int itemLevel, float skillLevel, short variant)
	{
		// Effects that aren't lasting are added unchanged, keeping the game's normal stacking.
		if (!Lasting(drink))
			return effects.AddStatusEffect(drink, resetTime, itemLevel, skillLevel, variant);
		float remaining = 0f;
		// The matches are copied to a list before any removal, so removing effects doesn't alter
		// the sequence being walked.
		foreach (StatusEffect active in Conflicts(effects, drink).Where(Refreshable).ToList())
		{
			// Only the same-name effect donates its time. Category siblings are removed without
			// carrying anything over.
			if (active.NameHash() == drink.NameHash())
				remaining = Math.Max(0f, active.GetRemaningTime());
			effects.RemoveStatusEffect(active.NameHash(), true);
		}
		StatusEffect added = effects.AddStatusEffect(drink, resetTime, itemLevel, skillLevel, variant);
		if (added != null)
			added.m_ttl += remaining;
		return added;
	}
}
