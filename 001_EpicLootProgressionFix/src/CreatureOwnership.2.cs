/*
 * Decides which session owns persistent creature ZDOs by replacing the single ZDO.Persistent check
 * inside ZDOMan.ReleaseNearbyZDOS with UseNativeOwnership. That call leaves non-creatures to the
 * stock path and, for creatures, keeps, moves or clears the owner according to CanOwn. CanOwn
 * requires a connected player within the configured horizontal radius whose near simulation area
 * covers the creature's sector and has that sector loaded. Remote players report their loaded
 * sectors through a string that each client's Player.Update postfix writes once a second to its
 * own player ZDO. The host checks its own zone loading directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Persistent creature ZDOs are owned only by a connected player within the configured radius whose near
// simulation area has loaded the creature's sector. Other persistent ZDOs keep Valheim's ownership handling.
internal static class CreatureOwnership
{
    /// <summary>
    /// Stable hash, so every client uses the same ZDO key for the published sector list.
    /// </summary>
    private static readonly int LoadedSectorsKey =
        StringExtensionMethods.GetStableHashCode("epicloot_progression_loaded_sectors");
    /// <summary>
    /// Time.time at which the local player may next publish; shared across calls so publication
    /// happens about once a second.
    /// </summary>
    private static float nextPublication;

    /// <summary>
    /// Square test first, then the circular zone test unless classic distance is in use; e.g.
    /// center (0,0), sector (2,-1) and near distance 2 pass the square.
    /// </summary>
    internal static bool InNearArea(Vector2s center, Vector2s sector, SimulationDistance distance) =>
        Math.Abs(center.x - sector.x) <= distance.NearSimulationDistance
        && Math.Abs(center.y - sector.y) <= distance.NearSimulationDistance
        && (distance.IsClassic || ZoneSystem.instance.ZonesWithinRadius(center, sector,
            distance.NearSimulationDistance, outsideCircle: false));

    internal static bool CanOwn(ZDO creature, long owner)
    {
        // Owner 0 means unowned, which can never count as a valid owner.
        if (owner == 0 || ZNet.instance == null || ZoneSystem.instance == null)
            return false;

        ZDO? playerZdo = null;
        Vector3 center;
        SimulationDistance distance;
        // A session ID equal to this process's own means the host is judging its own player.
        bool local = owner == ZDOMan.GetSessionID();
        if (local)
        {
            // Listen-server calculations intentionally retain the host's own player as an origin.
            if (ZNet.instance.IsDedicated() || Player.m_localPlayer == null)
                return false;
            center = ZNet.instance.GetReferencePosition();
            distance = ZNet.instance.GetSyncedSimulationDistance();
        }
        else
        {
            ZNetPeer? peer = ZNet.instance.GetPeer(owner);
            // Server peers, peers not ready or connected, and peers without a spawned character
            // cannot own creatures.
            if (peer is null || !peer.IsReady() || !peer.m_rpc.IsConnected() || peer.m_server || peer.m_characterID.IsNone())
                return false;
            playerZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (playerZdo is null)
                return false;
            center = peer.GetRefPos();
            distance = peer.m_simulationDistance;
        }

        Vector3 offset = creature.GetPosition() - center;
        float radius = Plugin.CreatureOwnershipRadius.Value;
        // Horizontal distance only; with radius 64 an offset of (40, any, 50) gives 4100 > 4096
        // and fails.
        if (offset.x * offset.x + offset.z * offset.z > radius * radius)
            return false;
        Vector2s sector = ZoneSystem.GetZone(creature.GetPosition());
        if (!InNearArea(ZoneSystem.GetZone(center), sector, distance))
            return false;

        // Pipes on both sides keep sector "1,2" from matching inside "11,2" in a list like
        // "|11,2|0,0|".
        return local
            ? ZoneSystem.instance.IsZoneLoaded(sector)
            : playerZdo!.GetString(LoadedSectorsKey).Contains("|" + sector.x + "," + sector.y + "|");
    }

    /// <summary>
    /// Its result stands in for ZDO.Persistent, so true keeps the stock persistent-object handling
    /// and false skips it. A creature keeps its owner while CanOwn holds; otherwise it passes to
    /// the candidate if eligible, or else becomes unowned.
    /// </summary>
    private static bool UseNativeOwnership(ZDO data, long candidate)
    {
        if (!data.Persistent)
            return false;
        if (!CreaturePrefabs.IsCreature(data))
            return true;
        long owner = data.GetOwner();
        if (CanOwn(data, owner))
            return false;
        if (CanOwn(data, candidate))
            data.SetOwner(candidate);
        else if (owner != 0)
            data.SetOwner(0);
        return false;
    }

    // Publish the local player's loaded near sectors once a second through its own player ZDO.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class LoadedSectors
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player publishes, and no more than once per second.
            if (__instance != Player.m_localPlayer || Time.time < nextPublication || ZoneSystem.instance == null)
                return;
            nextPublication = Time.time + 1f;

            ZNetView view = GameFields.CharacterView(__instance);
            // Only the owner of the player ZDO writes to it.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            Vector2s center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            SimulationDistance distance = ZNet.instance.GetSyncedSimulationDistance();
            int radius = distance.NearSimulationDistance;
            var loaded = new System.Text.StringBuilder("|");
            // Scans a square of 2r+1 sectors per side (25 for r = 2) and keeps loaded ones inside
            // the near area, giving e.g. "|0,0|1,0|".
            for (int z = center.y - radius; z <= center.y + radius; z++)
            {
                for (int x = center.x - radius; x <= center.x + radius; x++)
                {
                    Vector2s sector = new(x, z);
                    if (InNearArea(center, sector, distance) && ZoneSystem.instance.IsZoneLoaded(sector))
                        loaded.Append(x).Append(',').Append(z).Append('|');
                }
            }

            string value = loaded.ToString();
            ZDO data = view.GetZDO();
            // Skips the write when the published set is unchanged.
            if (data.GetString(LoadedSectorsKey) != value)
                data.Set(LoadedSectorsKey, value);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    private static class OwnershipSelection
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var persistent = AccessTools.PropertyGetter(typeof(ZDO), nameof(ZDO.Persistent));
            // Exactly one Persistent call is required; any other count throws so the patch never
            // edits an unexpected loop.
            int[] matches = [.. Enumerable.Range(0, code.Count).Where(index => code[index].Calls(persistent))];
            if (matches.Length != 1)
                throw new InvalidOperationException("Valheim's ownership loop changed; expected one persistent-object gate.");
            int place = matches[0];
            // Carry the replaced instruction's labels and blocks over to the candidate load.
            var candidate = code[place];
            // The ZDO is already on the stack as the getter's receiver; loading the method's
            // second parameter as candidate turns the call into UseNativeOwnership(zdo,
            // candidate). Labels and blocks stay with this instruction so existing jumps still
            // land on it.
            code[place] = new CodeInstruction(OpCodes.Ldarg_2) { labels = candidate.labels, blocks = candidate.blocks };
            // UseNativeOwnership validates, or repairs, the ownership of creature ZDOs.
            code.Insert(place + 1, new CodeInstruction(
                OpCodes.Call, AccessTools.Method(typeof(CreatureOwnership), nameof(UseNativeOwnership))));
            return code;
        }
    }
}
