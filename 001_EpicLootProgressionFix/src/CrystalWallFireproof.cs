/*
 * Runs last after ZNetScene.Awake and makes the crystal wall prefab unburnable.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class CrystalWallFireproof
{
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(ZNetScene __instance)
	{
		GameObject crystalWall = __instance.GetPrefab("crystal_wall_1x1");
		// Unity's bool check treats missing prefab and missing component alike, so either reaches
		// the throw.
		WearNTear? building = crystalWall ? crystalWall.GetComponent<WearNTear>() : null;
		if (!building)
		{
			throw new InvalidOperationException("Crystal wall's building component is missing.");
		}

		building.m_burnable = false;
	}
}
