/*
 * Changes the direction a character slides in during ApplySlide. Every read of the ground tilt
 * normal is replaced with a call that returns the character's last ground normal, normalized.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Character), "ApplySlide")]
[UsedImplicitly]
internal static class CreatureGroundAngle
{
	private static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal =
		AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");

	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		FieldInfo tilt = AccessTools.Field(typeof(Character), "m_groundTiltNormal");

		return Transpilers.CallInstead(
			instructions,
			instruction => instruction.LoadsField(tilt),
			AccessTools.Method(typeof(CreatureGroundAngle), nameof(Direction)),
			1,
			"The game's sliding ground-angle calculation changed.");
	}

	/// <summary>
	/// Takes the character reference that the replaced field load would have consumed. This keeps
	/// the evaluation stack balanced, with a Vector3 left in its place.
	/// </summary>
	private static Vector3 Direction(Character character)
	{
		return GroundNormal(character).normalized;
	}
}
