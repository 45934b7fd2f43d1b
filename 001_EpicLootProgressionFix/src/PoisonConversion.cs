/*
 * Redirects the poison conversion in Epic Loot's PoisonToTrueDamage.ModifyOutgoingHit. The
 * converted amount goes to the damage type the target resists least, counting both the game's
 * damage modifiers and Star Level System's per-character multipliers. The patch applies only when
 * Star Level System is installed. The static constructor resolves the reflected resistance
 * property and maps each game damage type to Star Level System's enum value of the same name. The
 * transpiler swaps the single call to Epic Loot's own selection for AddConvertedDamage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>Converts Serpent's Sting to its least-resisted element, taking Star Level System resistances into account.</summary>
[HarmonyPatch(typeof(PoisonToTrueDamage), nameof(PoisonToTrueDamage.ModifyOutgoingHit))]
internal static class PoisonConversion
{
	/// <summary>
	/// Order matters: the comparison below is strict, so on a tie the earlier entry wins, and Blunt
	/// wins when all types are equal.
	/// </summary>
	private static readonly HitData.DamageType[] DamageTypes =
	{
		HitData.DamageType.Blunt,
		HitData.DamageType.Slash,
		HitData.DamageType.Pierce,
		HitData.DamageType.Fire,
		HitData.DamageType.Frost,
		HitData.DamageType.Lightning,
		HitData.DamageType.Spirit,
	};
	private static readonly MethodInfo OriginalSelection = AccessTools.Method(typeof(PoisonToTrueDamage), "AddToLeastResisted");
	/// <summary>
	/// Reuses Epic Loot's own mapping from a damage modifier to a multiplier, so game resistances
	/// are weighed the same way Epic Loot weighs them.
	/// </summary>
	private static readonly Func<HitData.DamageModifier, float> Effectiveness =
		AccessTools.MethodDelegate<Func<HitData.DamageModifier, float>>(AccessTools.Method(typeof(PoisonToTrueDamage), "Effectiveness"));
	private static readonly PropertyInfo ReceivedDamageModifiers;
	/// <summary>
	/// Holds boxed Star Level System enum values by the same index as DamageTypes. It is left null
	/// when that mod is absent.
	/// </summary>
	private static readonly object[] StarDamageTypes;

	static PoisonConversion()
	{
		if (!StarLevelSystem.Installed)
			return;
		ReceivedDamageModifiers = AccessTools.Property(StarLevelSystem.CharacterCacheEntry, "DamageRecievedModifiers");
		if (ReceivedDamageModifiers == null)
			throw new InvalidOperationException("StarLevelSystem's damage resistances changed.");
		// The key type is taken from the property's first generic argument, so the property must
		// be a dictionary keyed by Star Level System's damage-type enum.
		Type starDamageTypes = ReceivedDamageModifiers.PropertyType.GetGenericArguments()[0];
		StarDamageTypes = new object[DamageTypes.Length];
		for (int index = 0; index < DamageTypes.Length; index++)
			StarDamageTypes[index] = Enum.Parse(starDamageTypes, DamageTypes[index].ToString());
	}

	private static bool Prepare() => StarLevelSystem.Installed;

	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		int changes = 0;
		foreach (CodeInstruction instruction in instructions)
		{
			if (!instruction.Calls(OriginalSelection))
			{
				yield return instruction;
				continue;
			}
			// The original call's arguments stay on the stack. Loading argument 0 appends it as
			// AddConvertedDamage's target. Moving labels and exception blocks keeps jumps that
			// targeted the old call landing on the replacement.
			yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
			yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PoisonConversion), nameof(AddConvertedDamage)));
			changes++;
		}
		// Exactly one call site must be replaced. Zero or several means the method no longer has
		// the expected shape.
		if (changes != 1)
			throw new InvalidOperationException("EpicLoot's poison conversion changed.");
	}

	private static void AddConvertedDamage(ref HitData.DamageTypes damage, HitData.DamageModifiers resistances, float amount, Character target)
	{
		object entry = StarLevelSystem.CacheEntryOf(target);
		// Without a cache entry for the target, only the game's own resistances are weighed.
		IDictionary starResistances = entry == null ? null : (IDictionary)ReceivedDamageModifiers.GetValue(entry);
		HitData.DamageType type = HitData.DamageType.Blunt;
		// Starting at MinValue guarantees the first candidate is taken. The loop then keeps the
		// highest effectiveness, which is the least resisted type.
		float least = float.MinValue;
		for (int index = 0; index < DamageTypes.Length; index++)
		{
			HitData.DamageType candidate = DamageTypes[index];
			float effectiveness = Effectiveness(resistances.GetModifier(candidate));
			if (starResistances != null && starResistances.Contains(StarDamageTypes[index]))
				effectiveness *= (float)starResistances[StarDamageTypes[index]];
			if (effectiveness > least)
			{
				type = candidate;
				least = effectiveness;
			}
		}
		// damage is passed by ref, so adding to the chosen field changes the caller's hit
		// directly.
		switch (type)
		{
			case HitData.DamageType.Blunt: damage.m_blunt += amount; break;
			case HitData.DamageType.Slash: damage.m_slash += amount; break;
			case HitData.DamageType.Pierce: damage.m_pierce += amount; break;
			case HitData.DamageType.Fire: damage.m_fire += amount; break;
			case HitData.DamageType.Frost: damage.m_frost += amount; break;
			case HitData.DamageType.Lightning: damage.m_lightning += amount; break;
			case HitData.DamageType.Spirit: damage.m_spirit += amount; break;
		}
	}
}
