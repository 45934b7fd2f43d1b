/*
 * Takes over the local player's treasure-finding ring and pings toward the closest unfound
 * treasure chest or unslain bounty target. The prefix skips the game's update for that ring. The
 * postfix rescans once per interval, tracks the distance and plays the far ping effect at a rate
 * that speeds up as the target nears. Beyond the search radius, pings fire only while the player
 * faces the target. Static fields carry the ring and target between frames, and a GetIconText
 * postfix shows Near or Far on the status icon.
 */
using System.Collections.Generic;
using Adventure = EpicLoot.Adventure;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Pings the local player's ring toward the nearest unfound treasure chest or bounty target.</summary>
[HarmonyPatch(typeof(Adventure.SE_CustomFinder), nameof(Adventure.SE_CustomFinder.UpdateStatusEffect))]
internal static class AndvaranautTracking
{
	private const float ScanInterval = 1f;

	private static readonly AccessTools.FieldRef<List<Beacon>> Beacons = AccessTools.StaticFieldRefAccess<List<Beacon>>(AccessTools.Field(typeof(Beacon), "m_instances"));

	private static Adventure.SE_CustomFinder finder;

	private static bool hasTarget;

	private static bool beyondSearchRadius;

	private static Vector3 targetPosition;

	private static float scanTimer;

	private static float sincePing;

	/// <summary>
	/// Returns null for any other effect or when there is no target, so the icon keeps its own
	/// text.
	/// </summary>
	internal static string ModeLabel(StatusEffect effect) =>
		effect == finder && hasTarget ? beyondSearchRadius ? "Far" : "Near" : null;

	private static bool IsLocalRing(Adventure.SE_CustomFinder ring) =>
		Player.m_localPlayer != null && ring.m_character == Player.m_localPlayer && ring.RequiredComponentTypes?.Contains(typeof(Adventure.TreasureMapChest)) == true;

	internal static void RefreshTarget()
	{
		if (finder == null || !IsLocalRing(finder)) return;
		var player = Player.m_localPlayer;
		FindTarget(player, player.transform.position);
		beyondSearchRadius = hasTarget && Utils.DistanceXZ(player.transform.position, targetPosition) > Plugin.AndvaranautSearchRadius.Value;
		scanTimer = 0f;
	}

	private static bool Prefix(Adventure.SE_CustomFinder __instance) => !IsLocalRing(__instance);

	private static void Postfix(Adventure.SE_CustomFinder __instance, float dt)
	{
		if (!IsLocalRing(__instance)) return;
		var player = Player.m_localPlayer;
		// A new ring instance starts fresh: a full scan timer forces a scan on this update, and
		// the ping clock starts at the slowest interval.
		if (__instance != finder)
		{
			finder = __instance;
			hasTarget = false;
			scanTimer = ScanInterval;
			sincePing = Plugin.AndvaranautSlowestPing.Value;
		}

		sincePing += dt;
		var position = player.transform.position;
		scanTimer += dt;
		if (scanTimer >= ScanInterval)
		{
			scanTimer = 0f;
			FindTarget(player, position);
		}

		if (!hasTarget) return;
		var distance = Utils.DistanceXZ(position, targetPosition);
		beyondSearchRadius = distance > Plugin.AndvaranautSearchRadius.Value;
		if (sincePing >= Interval(distance) && (!beyondSearchRadius || IsFacing(player, position))) Ping(__instance, player);
	}

	private static bool IsFacing(Player player, Vector3 position)
	{
		var facing = player.GetLookDir();
		var bearing = targetPosition - position;
		facing.y = 0f;
		bearing.y = 0f;
		var angle = Plugin.AndvaranautFacingAngle.Value;
		// A facing angle of zero or less turns far pings off. The small-vector check skips looking
		// straight up or down, where the flattened look direction has no heading.
		return angle > 0f && facing.sqrMagnitude >= 0.0001f && Vector3.Angle(facing, bearing) <= angle;
	}

	private static float Interval(float distance)
	{
		var search = Plugin.AndvaranautSearchRadius.Value;
		var max = Plugin.AndvaranautMaxRange.Value;
		var rest = Plugin.AndvaranautSlowestPing.Value;
		var beyond = Plugin.AndvaranautSearchRadiusPing.Value;
		// Example with search 50, max 200, nearest 0.5 s, search-radius 2 s and slowest 5 s: at 25
		// m the interval is 1.25 s, at 125 m it is 3.5 s, and past 200 m InverseLerp clamps it to
		// 5 s.
		if (distance <= search) return Mathf.Lerp(Plugin.AndvaranautNearestPing.Value, beyond, Mathf.InverseLerp(0f, search, distance));
		return max <= search ? rest : Mathf.Lerp(beyond, rest, Mathf.InverseLerp(search, max, distance));
	}

	private static void Ping(SE_Finder ring, Player player)
	{
		var transform = player.transform;
		// The flag keeps any ZNetView on the spawned effect from initialising during Create, and
		// the finally block resets it even if Create throws.
		ZNetView.m_forceDisableInit = true;
		try
		{
			ring.m_pingEffectFar.Create(transform.position, transform.rotation, transform, 1f, -1, player.GetZDOID());
		}
		finally
		{
			ZNetView.m_forceDisableInit = false;
		}

		sincePing = 0f;
	}

	private static void FindTarget(Player player, Vector3 position)
	{
		hasTarget = false;
		// A max range of zero or less means no limit. The limit also serves as the nearest
		// distance so far, so candidates at or beyond it are dropped.
		var limit = Plugin.AndvaranautMaxRange.Value > 0f ? Plugin.AndvaranautMaxRange.Value : float.MaxValue;
		var data = Adventure.PlayerExtensions_Adventure.GetAdventureSaveData(player);
		var owner = player.GetPlayerID();
		foreach (var map in data.GetUnfoundTreasureChests())
			Consider(LocateChest(map, owner, out var located) ? located : map.Position + map.MinimapCircleOffset, position, ref limit);
		foreach (var bounty in data.GetInProgressBounties())
			if (!bounty.Slain) Consider(LocateBounty(bounty.ID, position, out var located) ? located : bounty.Position + bounty.MinimapCircleOffset, position, ref limit);
	}

	private static void Consider(Vector3 candidate, Vector3 position, ref float nearest)
	{
		var distance = Utils.DistanceXZ(position, candidate);
		if (distance >= nearest) return;
		nearest = distance;
		hasTarget = true;
		targetPosition = candidate;
	}

	private static bool LocateChest(Adventure.TreasureMapChestInfo map, long playerId, out Vector3 located)
	{
		foreach (var beacon in Beacons())
		{
			var chest = beacon != null ? beacon.GetComponent<Adventure.TreasureMapChest>() : null;
			var view = chest != null ? chest.GetComponent<ZNetView>() : null;
			// A beacon matches when its chest has a valid network view, shares the map's interval
			// and biome, and was created by this player; the first match wins.
			if (view == null || !view.IsValid() || chest.Interval != map.Interval || chest.Biome != map.Biome || view.GetZDO().GetLong("creator") != playerId) continue;
			located = chest.transform.position;
			return true;
		}

		located = default;
		return false;
	}

	private static bool LocateBounty(string bountyId, Vector3 position, out Vector3 located)
	{
		var nearest = float.MaxValue;
		located = default;
		foreach (var character in Character.GetAllCharacters())
		{
			var view = character != null && !character.IsDead() ? character.GetComponent<ZNetView>() : null;
			if (view == null || !view.IsValid() || !BountyCreature.IsMainTarget(view.GetZDO()) || view.GetZDO().GetString(BountyCreature.IdKey) != bountyId) continue;
			var distance = Utils.DistanceXZ(position, character.transform.position);
			if (distance >= nearest) continue;
			nearest = distance;
			located = character.transform.position;
		}

		return nearest < float.MaxValue;
	}
}

[HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetIconText))]
internal static class AndvaranautModeLabel
{
	private static void Postfix(StatusEffect __instance, ref string __result) => __result = AndvaranautTracking.ModeLabel(__instance) ?? __result;
}
