/*
 * Scales the self damage a ship takes when it collides with floating ice by a configured
 * multiplier. A transpiler rewrites ImpactEffect.OnCollisionEnter in two places. At method entry
 * it stores, in a new local, whether the owner is a ship and the first contact hit an ice prefab.
 * Just before the second DamageTypes.Modify call, it routes the pending float through Strength.
 */
namespace EpicLootProgressionFix;

using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

// Applies the floating-ice multiplier to a ship's self damage when it hits floating ice.
[HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
static class FloatingIceShipDamage
{
	/// <summary>
	/// Holds IceShelf_01 through IceShelf_10 plus two other prefab names. The D2 format pads the
	/// index, so 3 becomes IceShelf_03.
	/// </summary>
	static readonly HashSet<string> Floes = new(Enumerable.Range(1, 10)
			.Select(index => $"IceShelf_{index:D2}")) { "ice1", "IceShoreShard" };

	static bool FloatingIce(ImpactEffect impact, Collision collision)
	{
		if (!impact.GetComponent<Ship>() || collision.contactCount == 0)
			return false;
		// Only the first contact point decides whether the hit counts as ice.
		var hit = Projectile.FindHitObject(collision.GetContact(0).otherCollider);
		return hit && Floes.Contains(Utils.GetPrefabName(hit));
	}

	static float Strength(float strength, bool floatingIce) =>
		strength * (floatingIce ? Plugin.FloatingIceImpactMultiplier.Value : 1.0f);

	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
		ILGenerator generator)
	{
		var code = instructions.ToList();
		var modify = AccessTools.Method(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.Modify),
			[typeof(float)]);
		var calls = code.Select((instruction, index) => (instruction, index))
			.Where(entry => entry.instruction.Calls(modify)).ToList();
		// Requires exactly two Modify(float) calls, the second being the self-damage scale.
		// Otherwise patching fails instead of scaling the wrong value.
		if (calls.Count != 2)
			throw new System.InvalidOperationException(
				"ImpactEffect no longer scales obstacle damage followed by self damage");
		var floatingIce = generator.DeclareLocal(typeof(bool));
		// Inserted right before the second call, so the float already on the stack goes through
		// Strength before Modify uses it. Without ice it is multiplied by 1.
		code.InsertRange(calls[1].index, [
			new(OpCodes.Ldloc, floatingIce),
			new(OpCodes.Call, AccessTools.Method(typeof(FloatingIceShipDamage), nameof(Strength))),
		]);
		// Moves the first instruction's labels onto the new first instruction, so any branch to
		// the method start still runs the ice check.
		var first = new CodeInstruction(OpCodes.Ldarg_0);
		first.labels.AddRange(code[0].labels);
		code[0].labels.Clear();
		code.InsertRange(0, [
			first,
			new(OpCodes.Ldarg_1),
			new(OpCodes.Call, AccessTools.Method(typeof(FloatingIceShipDamage), nameof(FloatingIce))),
			new(OpCodes.Stloc, floatingIce),
		]);
		return code;
	}
}
