/*
 * Moves flame particle materials to render queue 3100 so they draw after ordinary transparent
 * effects. It does this for every registered prefab once the scene has loaded, and for
 * soft-reference spawns and effect-list instances as they appear. Apply walks each particle
 * renderer and swaps matching materials for raised-queue copies. A cache gives each source
 * material a single copy, so repeated objects reuse it.
 */
namespace EpicLootProgressionFix;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Moves flame particle materials to a later transparent render queue.
internal static class FlameVisibility
{
	internal const int Queue = 3100;
	/// <summary>
	/// Maps each original shared material to its raised-queue copy. It is never cleared, so every
	/// object using one flame material shares the same copy for the rest of the session.
	/// </summary>
	static readonly Dictionary<Material, Material> Materials = new();

	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	static class Prefabs
	{
		/// <summary>
		/// Runs after other Awake postfixes, so prefabs that they add to the lists are covered too.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		static void Postfix(ZNetScene __instance)
		{
			foreach (var prefab in __instance.m_prefabs)
				Apply(prefab);
			foreach (var prefab in __instance.m_nonNetViewPrefabs)
				Apply(prefab);
		}
	}

	// Covers flames loaded by soft-reference prefab spawners.
	[HarmonyPatch(typeof(SoftReferencePrefabSpawner), "SpawnPrefab")]
	static class LoadedFlames
	{
		static void Postfix(SoftReferencePrefabSpawner __instance)
		{
			// Scans the spawner's parent hierarchy rather than the spawner alone. The second test
			// catches a destroyed parent that is not C# null.
			if (__instance.transform.parent is { } parent && parent)
				Apply(parent.gameObject);
		}
	}

	// Covers effects created from effect lists.
	[HarmonyPatch(typeof(EffectList), "Create")]
	static class Effects
	{
		static void Postfix(GameObject[] __result)
		{
			if (__result == null)
				return;
			foreach (var effect in __result)
				Apply(effect);
		}
	}

	static bool IsFlame(ParticleSystemRenderer renderer, Material material)
	{
		// Material instances carry a " (Instance)" suffix, which is stripped before the name is
		// compared.
		var materialName = material.name.Replace(" (Instance)", "");
		// Candle flames match whatever the renderer is called; the other materials also need a
		// flame-like renderer name. For example, "flame" on a renderer named Smoke is left alone,
		// but on Torch_fire it is moved.
		if (materialName == "candleflame_flipbook")
			return true;
		if (materialName is not ("flameball_flipbook_gradient" or "flames_large_flipbook"
			    or "fireball_large" or "flame" or "flame2" or "aoe_flame"))
			return false;
		var name = renderer.name.ToLowerInvariant();
		return name.Contains("flame") || name.Contains("burn") || name.Contains("torch") || name.Contains("fire");
	}

	internal static void Apply(GameObject root)
	{
		if (!root || ZNet.instance != null && ZNet.instance.IsDedicated())
			return;
		foreach (var renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
		{
			var materials = renderer.sharedMaterials;
			var changed = false;
			for (var i = 0; i < materials.Length; i++)
			{
				var material = materials[i];
				// Materials already on the target queue, including cached copies, are skipped so
				// they are not copied again.
				if (!material || material.renderQueue == Queue || !IsFlame(renderer, material))
					continue;
				if (!Materials.TryGetValue(material, out var replacement))
				{
					replacement = new Material(material)
					{
						name = material.name,
						renderQueue = Queue,
					};
					Materials.Add(material, replacement);
				}
				materials[i] = replacement;
				changed = true;
			}
			// The array from sharedMaterials is a copy, so edits take effect only when it is
			// assigned back; this is done only when something changed.
			if (changed)
				renderer.sharedMaterials = materials;
		}
	}
}
