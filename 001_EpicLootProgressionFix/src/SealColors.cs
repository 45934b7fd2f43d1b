/*
 * Only when StarLevelSystem is installed, a postfix on its DetermineCharacterColorization gives
 * Seal and Seal_Pup prefabs a color selection with hue and saturation set to zero. Initialize
 * finds float Hue and Saturation properties on the selector's return type by reflection and throws
 * at startup if they are not there. Every other creature receives the selection unchanged.
 */
namespace EpicLootProgressionFix;

using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

// When Star Level chooses a creature color, seals and seal pups keep their natural skin.
// Other creatures keep the choice.
internal static class SealColors
{
	/// <summary>
	/// MemberwiseClone is reached by reflection because the result's type is known only at runtime.
	/// </summary>
	private static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
	private static PropertyInfo? hue;
	private static PropertyInfo? saturation;

	internal static void Initialize(Harmony harmony)
	{
		if (!StarLevelSystem.Installed)
		{
			return;
		}

		MethodInfo? selector = AccessTools.Method(
			StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Colorization"),
			"DetermineCharacterColorization",
			new[] { typeof(Character), typeof(int) });
		hue = AccessTools.Property(selector?.ReturnType, "Hue");
		saturation = AccessTools.Property(selector?.ReturnType, "Saturation");
		// A missing property gives null here, which also fails the type test and throws.
		if (hue?.PropertyType != typeof(float) || saturation?.PropertyType != typeof(float))
		{
			throw new InvalidOperationException("StarLevelSystem's creature color selection changed.");
		}

		harmony.Patch(selector, postfix: new HarmonyMethod(typeof(SealColors), nameof(KeepNaturalSkin)));
	}

	private static void KeepNaturalSkin(Character? __0, ref object? __result)
	{
		if (__0 == null || __result == null)
		{
			return;
		}

		string? prefab = Utils.GetPrefabName(__0.gameObject);
		if (prefab is not ("Seal" or "Seal_Pup"))
		{
			return;
		}

		// The shallow copy leaves the selector's own object unmodified; only the returned copy
		// carries the zeros.
		object selection = Copy.Invoke(__result, null);
		hue!.SetValue(selection, 0f);
		saturation!.SetValue(selection, 0f);
		__result = selection;
	}
}
