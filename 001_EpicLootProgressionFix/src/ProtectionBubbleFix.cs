/*
 * Holds two patches for the Staff of Protection bubble. ProtectionBubbleVisibility gives the
 * bubble prefab's material render queue 3100 once the scene's prefabs exist, on clients only.
 * ProtectionBubbleLogout writes the active shield's time limit, elapsed time, capacity and
 * absorbed damage into the player's custom data on save. When the local player loads, it rebuilds
 * the shield from that string and removes the key, so each saved bubble is restored at most once.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Shows remote protection bubbles by drawing their material after other transparent effects.</summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class ProtectionBubbleVisibility
{
	/// <summary>
	/// Priority.Last runs this after other Awake postfixes. Dedicated servers skip it because they
	/// draw nothing.
	/// </summary>
	[HarmonyPriority(Priority.Last)]
	private static void Postfix(ZNetScene __instance)
	{
		if (ZNet.instance != null && ZNet.instance.IsDedicated())
			return;
		GameObject prefab = __instance.GetPrefab("vfx_StaffShield");
		MeshRenderer renderer = prefab ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
		Material source = renderer ? renderer.sharedMaterial : null;
		if (!source)
			throw new InvalidOperationException("Staff of Protection's bubble is missing.");
		// The change goes onto a copy made with new Material(source), keeping the name. A material
		// already at 3100 is left alone, so a second Awake makes no further copy.
		if (source.renderQueue != 3100)
			renderer.sharedMaterial = new Material(source) { name = source.name, renderQueue = 3100 };
	}
}

/// <summary>Preserves the remaining duration and absorbed damage of Staff of Protection.</summary>
[HarmonyPatch]
internal static class ProtectionBubbleLogout
{
	private const string BubbleKey = "valheim.epiclootprogressionfix.protection-bubble";
	private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();

	[HarmonyPrefix]
	[HarmonyPatch(typeof(Player), nameof(Player.Save))]
	private static void Remember(Player __instance)
	{
		// A dead player's shield is never saved.
		SE_Shield shield = __instance.IsDead() ? null : __instance.GetSEMan().GetStatusEffect(ShieldHash) as SE_Shield;
		// The shield is saved only while it hasn't absorbed more than its capacity and either has
		// no time limit or time remains. Otherwise any old entry is removed, so an expired bubble
		// is not restored.
		if (shield && GameFields.ShieldDamage(shield) <= GameFields.ShieldCapacity(shield) &&
			(shield.m_ttl <= 0f || GameFields.EffectTime(shield) < shield.m_ttl))
		{
			// Stores four numbers joined by colons in the order ttl, elapsed, capacity, damage,
			// for example "600:120.5:80:12".
			__instance.m_customData[BubbleKey] = string.Join(":",
				Text(shield.m_ttl), Text(GameFields.EffectTime(shield)), Text(GameFields.ShieldCapacity(shield)), Text(GameFields.ShieldDamage(shield)));
		}
		else
			__instance.m_customData.Remove(BubbleKey);
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(Player), nameof(Player.Load))]
	private static void Restore(Player __instance)
	{
		if (__instance != Player.m_localPlayer || !__instance.m_customData.TryGetValue(BubbleKey, out string saved))
			return;
		// The key is removed before parsing, so malformed data is dropped rather than retried on
		// the next load.
		__instance.m_customData.Remove(BubbleKey);
		string[] data = saved.Split(':');
		if (data.Length != 4 || !Number(data[0], out float limit) || !Number(data[1], out float elapsed) ||
			!Number(data[2], out float capacity) || !Number(data[3], out float damage))
		{
			return;
		}
		// AddStatusEffect creates a fresh shield, whose values are then overwritten with the saved
		// ones.
		if (__instance.GetSEMan().AddStatusEffect(ShieldHash) is not SE_Shield shield)
			return;
		shield.m_ttl = limit;
		GameFields.EffectTime(shield) = elapsed;
		GameFields.ShieldCapacity(shield) = capacity;
		GameFields.ShieldDamage(shield) = damage;
	}

	/// <summary>
	/// The round-trip format and invariant culture keep '.' as the decimal separator. Number parses
	/// with the same culture, so saved values read back unchanged on any locale.
	/// </summary>
	private static string Text(float value) => value.ToString("R", CultureInfo.InvariantCulture);

	private static bool Number(string text, out float value) => float.TryParse(text,
		NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
