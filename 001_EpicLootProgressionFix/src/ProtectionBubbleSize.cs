/*
 * After a status effect spawns its start visuals, resizes the Staff of Protection bubble on a
 * character whose capsule collider radius differs from its prefab's. Each spawned start effect's
 * local scale is multiplied by the holder's radius divided by the prefab radius.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Scales protection bubbles on holders whose collider differs from their prefab's.</summary>
[HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.TriggerStartEffects))]
internal static class ProtectionBubbleSize
{
	private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();
	private static readonly AccessTools.FieldRef<StatusEffect, GameObject[]> StartEffects =
		AccessTools.FieldRefAccess<StatusEffect, GameObject[]>("m_startEffectInstances");

	private static void Postfix(StatusEffect __instance)
	{
		Character holder = __instance.m_character;
		GameObject[] effects = StartEffects(__instance);
		if (__instance.NameHash() != ShieldHash || !holder || effects == null || !ZNetScene.instance)
			return;
		CapsuleCollider collider = holder.GetComponent<CapsuleCollider>();
		GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(holder.gameObject));
		CapsuleCollider prefabCollider = prefab ? prefab.GetComponent<CapsuleCollider>() : null;
		// Skips holders or prefabs with a zero radius, which would divide by zero or hide the bubble,
		// and holders whose radius is approximately the prefab's.
		if (!collider || !prefabCollider || collider.radius <= 0f || prefabCollider.radius <= 0f || Mathf.Approximately(collider.radius, prefabCollider.radius))
			return;
		// For example, a prefab radius of 0.5 and a holder radius of 1 give a scale of 2,
		// doubling each start effect's local scale.
		float scale = collider.radius / prefabCollider.radius;
		foreach (GameObject effect in effects)
		{
			if (effect)
				effect.transform.localScale *= scale;
		}
	}
}
