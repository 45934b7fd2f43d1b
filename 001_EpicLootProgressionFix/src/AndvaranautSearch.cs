/*
 * Replaces the update of the local player's treasure-chest finder and aims its pings at the
 * nearest goal. The prefix skips the original update for that finder only. About once a second,
 * the postfix rescans for the closest unfound treasure chest or unslain bounty within the maximum
 * range, preferring a spawned object's position to the recorded one. Pings come faster as the
 * target gets closer; beyond the search radius, they fire only while the player faces the target.
 * All state is static, resets when a different finder instance appears, and also drives the Near
 * or Far icon text.
 */
using HarmonyLib;
using EpicLoot;
using EpicLoot.Adventure;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(SE_CustomFinder), nameof(SE_CustomFinder.UpdateStatusEffect))]
internal static class AndvaranautTracking
{
    private static readonly AccessTools.FieldRef<List<Beacon>> Beacons =
        AccessTools.StaticFieldRefAccess<List<Beacon>>(
            AccessTools.Field(typeof(Beacon), "m_instances"));

    private const float ScanInterval = 1f;

    private static SE_CustomFinder finder;
    private static bool hasTarget;
    private static bool beyondSearchRadius;
    private static Vector3 targetPosition;
    private static float scanTimer;
    private static float sincePing;

    internal static string ModeLabel(StatusEffect effect)
    {
        // Returns null to tell the icon-text postfix to keep the original text.
        return effect == finder && hasTarget
            ? (beyondSearchRadius ? "Far" : "Near")
            : null;
    }

    private static bool IsLocalRing(SE_CustomFinder ring)
    {
        // Requiring TreasureMapChest among the component types tells this finder apart from other
        // custom finders.
        return Player.m_localPlayer != null && ring.m_character == Player.m_localPlayer
            && ring.RequiredComponentTypes != null && ring.RequiredComponentTypes.Contains(typeof(TreasureMapChest));
    }

    internal static void RefreshTarget()
    {
        if (finder == null || !IsLocalRing(finder)) return;
        var player = Player.m_localPlayer;
        FindTarget(player, player.transform.position);
        beyondSearchRadius = hasTarget
            && Utils.DistanceXZ(player.transform.position, targetPosition) > Plugin.AndvaranautSearchRadius.Value;
        // Resetting the timer makes the next scheduled scan wait a full interval after this one.
        scanTimer = 0f;
    }

    [HarmonyPrefix]
    private static bool BeforeUpdate(SE_CustomFinder __instance, out bool __state)
    {
        // Any finder other than the local ring runs its original update.
        return !(__state = IsLocalRing(__instance));
    }

    [HarmonyPostfix]
    private static void AfterUpdate(SE_CustomFinder __instance, float dt, bool __state)
    {
        if (!__state) return;
        var player = Player.m_localPlayer;
        // A new finder instance starts clean. Setting the timer to the interval forces a scan in
        // this call. Setting sincePing to the slowest setting means the first ping need not wait a
        // full slowest interval.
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
        if (sincePing >= Interval(distance) && (!beyondSearchRadius || IsFacing(player, position)))
            Ping(__instance, player);
    }

    private static bool IsFacing(Player player, Vector3 position)
    {
        var look = player.GetLookDir();
        var toward = targetPosition - position;
        look.y = 0f;
        toward.y = 0f;
        var limit = Plugin.AndvaranautFacingAngle.Value;
        // A limit of 0 or less turns far pings off. A near-vertical look has almost no horizontal
        // part and is rejected. With a 30-degree limit, a target 20 degrees off qualifies.
        return limit > 0f && look.sqrMagnitude >= 0.0001f && Vector3.Angle(look, toward) <= limit;
    }

    private static float Interval(float distance)
    {
        var checked_ = Plugin.AndvaranautSearchRadius.Value;
        var maximum = Plugin.AndvaranautMaxRange.Value;
        var slowest = Plugin.AndvaranautSlowestPing.Value;
        var far = Plugin.AndvaranautSearchRadiusPing.Value;
        // With radius 50, nearest 0.5 and far 2, a distance of 25 gives 1.25 seconds. Beyond the
        // radius, with maximum 250, far 2 and slowest 6, a distance of 150 gives 4 seconds.
        if (distance <= checked_)
            return Mathf.Lerp(Plugin.AndvaranautNearestPing.Value, far,
                Mathf.InverseLerp(0f, checked_, distance));
        // A maximum at or inside the radius, including 0, leaves no span to interpolate over, so
        // every far target uses the slowest interval.
        if (maximum <= checked_) return slowest;
        return Mathf.Lerp(far, slowest, Mathf.InverseLerp(checked_, maximum, distance));
    }

    private static void Ping(SE_Finder ring, Player player)
    {
        var position = player.transform;
        // Set around the effect creation so that ZNetView components on the ping prefabs skip
        // initialization. The finally block restores the flag even if Create throws.
        ZNetView.m_forceDisableInit = true;
        try
        {
            ring.m_pingEffectFar.Create(position.position, position.rotation, position, 1f,
                creator: player.GetZDOID());
        }
        finally { ZNetView.m_forceDisableInit = false; }
        sincePing = 0f;
    }

    private static void FindTarget(Player player, Vector3 position)
    {
        hasTarget = false;
        // Ignores candidates at or beyond the maximum range; a maximum of 0 or less removes the
        // limit.
        var nearest = Plugin.AndvaranautMaxRange.Value > 0f ? Plugin.AndvaranautMaxRange.Value : float.MaxValue;
        var data = player.GetAdventureSaveData();
        var playerId = player.GetPlayerID();
        foreach (var map in data.GetUnfoundTreasureChests())
        {
            // An unspawned chest falls back to its recorded position plus the minimap circle
            // offset.
            var located = LocateChest(map, playerId, out var spawned) ? spawned
                : (map.Position + map.MinimapCircleOffset);
            Consider(located, position, ref nearest);
        }
        foreach (var bounty in data.GetInProgressBounties())
        {
            if (bounty.Slain) continue;
            var located = LocateBounty(bounty.ID, position, out var spawned) ? spawned
                : (bounty.Position + bounty.MinimapCircleOffset);
            Consider(located, position, ref nearest);
        }
    }

    private static void Consider(Vector3 candidate, Vector3 position, ref float nearest)
    {
        var distance = Utils.DistanceXZ(position, candidate);
        // Only a strictly closer candidate replaces the current one, so on a tie the earlier
        // candidate is kept, and chests come before bounties.
        if (distance >= nearest) return;
        nearest = distance;
        hasTarget = true;
        targetPosition = candidate;
    }

    private static bool LocateChest(TreasureMapChestInfo map, long playerId, out Vector3 located)
    {
        foreach (var beacon in Beacons())
        {
            var chest = beacon == null ? null : beacon.GetComponent<TreasureMapChest>();
            var view = chest == null ? null : chest.GetComponent<ZNetView>();
            // A matching chest placed by someone else would strand the ring.
            if (view == null || !view.IsValid() || chest.Interval != map.Interval
                || chest.Biome != map.Biome || view.GetZDO().GetLong("creator") != playerId) continue;
            // The first valid chest with the map's interval and biome and this player's creator id
            // wins.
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
            // Only living main targets carrying this bounty id count; if there are several, the
            // one nearest the player is used.
            if (view == null || !view.IsValid() || !BountyCreature.IsMainTarget(view.GetZDO())) continue;
            if (view.GetZDO().GetString(BountyCreature.IdKey) != bountyId) continue;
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
    [HarmonyPostfix]
    private static void AfterGetIconText(StatusEffect __instance, ref string __result)
    {
        // Only the ring's finder with a target gets Near or Far; every other status effect keeps
        // its own text.
        __result = AndvaranautTracking.ModeLabel(__instance) ?? __result;
    }
}
