/*
 * Keeps persistent creatures owned by a client whose simulated, loaded area covers them, and
 * replaces the game's own owner choice for creatures. Each local player publishes, about once a
 * second, the sectors it has loaded into its character's networked object. CanOwn combines that
 * list with the owner's reference position and simulation distance. The release-loop transpiler
 * sends every persistent object through UseNativeOwnership, which leaves non-creatures to the
 * native path, hands spawners to BountyArrivalRange and reassigns creatures whose current owner no
 * longer qualifies. ApplyRange runs the same reassignment for near objects, and NativeActiveArea
 * replaces the game's active-area test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CreatureOwnership
{
  /// <summary>
  /// Key for the sector list on the player's networked object; the hash is stable, so every client
  /// reads the same key.
  /// </summary>
  private static readonly int LoadedSectorsKey = "epicloot_progression_loaded_sectors".GetStableHashCode();
  /// <summary>
  /// Reused buffer for ApplyRange, emptied after each use.
  /// </summary>
  private static readonly List<ZDO> NearObjects = [];
  /// <summary>
  /// Time.time before which publication is skipped; zero makes the next local Update publish.
  /// </summary>
  private static float nextPublication;

  internal static void RefreshPublication() => nextPublication = 0;

  [HarmonyPatch(typeof(Player), "Update")]
  private static class LoadedSectors
  {
    private static void Postfix(Player __instance)
    {
      if (__instance != Player.m_localPlayer || Time.time < nextPublication || ZoneSystem.instance == null)
        return;

      // The timer advances before the ownership checks, so an invalid or unowned player object is
      // retried a second later, not every frame.
      nextPublication = Time.time + 1;
      var view = GameFields.CharacterView(__instance);
      if (view == null || !view.IsValid() || !view.IsOwner())
        return;

      var center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
      var distance = ZNet.instance.GetSyncedSimulationDistance();
      // Entries are "x,y" with a '|' before and after each one. For center (10,4) at near distance
      // 1, the loop visits (9,3) through (11,5) and keeps only sectors that are both near and
      // loaded.
      var value = new System.Text.StringBuilder("|");
      int radius = distance.NearSimulationDistance;
      for (int y = center.y - radius; y <= center.y + radius; y++)
      for (int x = center.x - radius; x <= center.x + radius; x++)
      {
        var sector = new Vector2s(x, y);
        if (InNearArea(center, sector, distance) && ZoneSystem.instance.IsZoneLoaded(sector))
          value.Append(x).Append(',').Append(y).Append('|');
      }

      string serialized = value.ToString();
      var zdo = view.GetZDO();
      // The list is written only when it changes, so an unchanged area sends no network update.
      if (zdo.GetString(LoadedSectorsKey, "") != serialized)
        zdo.Set(LoadedSectorsKey, serialized);
    }
  }

  /// <summary>
  /// Both axis offsets must be within the near distance. Outside classic mode the sector must also
  /// pass ZonesWithinRadius, which can reject the square's corners.
  /// </summary>
  internal static bool InNearArea(Vector2s center, Vector2s sector, SimulationDistance distance)
  {
    return Math.Abs(center.x - sector.x) <= distance.NearSimulationDistance
      && Math.Abs(center.y - sector.y) <= distance.NearSimulationDistance
      && (distance.IsClassic || ZoneSystem.instance.ZonesWithinRadius(center, sector, distance.NearSimulationDistance, false));
  }

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.IsInPeerActiveArea))]
  private static class PeerActiveArea
  {
    /// <summary>
    /// Returning false skips the native test entirely. The local session measures from its own
    /// reference position and a remote uid from its peer's position; an unknown uid is never in an
    /// active area.
    /// </summary>
    private static bool Prefix(Vector3 point, long uid, ref bool __result)
    {
      var peer = uid == ZDOMan.GetSessionID() ? null : ZNet.instance.GetPeer(uid);
      __result = (uid == ZDOMan.GetSessionID() || peer != null)
        && NativeActiveArea(point, ZoneSystem.GetZone(peer == null ? ZNet.instance.GetReferencePosition() : peer.GetRefPos()), uid);
      return false;
    }
  }

  /// <summary>
  /// Resolves an owner id to the position and simulation distance that ownership is judged against.
  /// The local session qualifies only on a client with a spawned player, and player then stays null
  /// so Loaded asks the local ZoneSystem. A remote owner must be a ready, connected, non-server
  /// peer whose character object is found, and that object supplies its published sector list. An
  /// owner of 0 fails.
  /// </summary>
  internal static bool TryOwner(long owner, out Vector3 reference, out SimulationDistance distance, out ZDO player)
  {
    reference = default;
    distance = default;
    player = null;
    if (owner == 0 || ZNet.instance == null || ZoneSystem.instance == null)
      return false;
    if (owner == ZDOMan.GetSessionID())
    {
      if (ZNet.instance.IsDedicated() || Player.m_localPlayer == null)
        return false;
      reference = ZNet.instance.GetReferencePosition();
      distance = ZNet.instance.GetSyncedSimulationDistance();
      return true;
    }

    var peer = ZNet.instance.GetPeer(owner);
    if (peer == null || !peer.IsReady() || !peer.m_rpc.IsConnected() || peer.m_server || peer.m_characterID.IsNone())
      return false;
    player = ZDOMan.instance.GetZDO(peer.m_characterID);
    if (player == null)
      return false;
    reference = peer.GetRefPos();
    distance = peer.m_simulationDistance;
    return true;
  }

  internal static bool Loaded(ZDO player, Vector2s sector)
  {
    // Entries are matched with their delimiters, so sector (1,2) never matches "|11,2|". A peer
    // that has published nothing loads no sector.
    return player == null
      ? ZoneSystem.instance.IsZoneLoaded(sector)
      : player.GetString(LoadedSectorsKey, "").Contains("|" + sector.x + "," + sector.y + "|");
  }

  /// <summary>
  /// All three tests must pass: the horizontal distance is within the preset radius (height is
  /// ignored), the sector lies inside the owner's near area, and the sector is in the owner's
  /// loaded list.
  /// </summary>
  internal static bool CanOwn(ZDO creature, long owner)
  {
    if (!TryOwner(owner, out var reference, out var distance, out var player))
      return false;

    var position = creature.GetPosition();
    var delta = position - reference;
    float radius = SimulationPresets.Radius(distance);
    return delta.x * delta.x + delta.z * delta.z <= radius * radius
      && InNearArea(ZoneSystem.GetZone(reference), ZoneSystem.GetZone(position), distance)
      && Loaded(player, ZoneSystem.GetZone(position));
  }

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
  private static class OwnershipSelection
  {
    /// <summary>
    /// Makes two rewrites. The single Persistent call is replaced so that, with the object still on
    /// the stack, argument 2 (the candidate) is pushed and UseNativeOwnership decides the same
    /// branch. Labels and blocks move to the new first instruction so jumps still land. Each
    /// InActiveArea(Vector3, Vector2s) call becomes NativeActiveArea with argument 2 as owner,
    /// scanning backwards so insertions don't shift unvisited indices. Unexpected counts throw when
    /// the patch is applied.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      var code = instructions.ToList();
      var persistent = AccessTools.PropertyGetter(typeof(ZDO), nameof(ZDO.Persistent));
      var matches = Enumerable.Range(0, code.Count).Where(index => code[index].Calls(persistent)).ToArray();
      if (matches.Length != 1)
        throw new InvalidOperationException("Valheim's ownership loop changed; expected one persistent-object gate.");

      int position = matches[0];
      code[position] = new CodeInstruction(OpCodes.Ldarg_2) { labels = code[position].labels, blocks = code[position].blocks };
      code.Insert(position + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CreatureOwnership), nameof(UseNativeOwnership))));

      var inActiveArea = AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.InActiveArea), [typeof(Vector3), typeof(Vector2s)]);
      int replaced = 0;
      for (int i = code.Count - 1; i >= 0; i--)
      {
        if (!code[i].Calls(inActiveArea))
          continue;

        var source = code[i];
        code[i] = new CodeInstruction(OpCodes.Ldarg_2) { labels = source.labels, blocks = source.blocks };
        code.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CreatureOwnership), nameof(NativeActiveArea))));
        replaced++;
      }
      if (replaced != 2)
        throw new InvalidOperationException("Valheim's ownership area checks changed.");
      return code;
    }
  }

  /// <summary>
  /// Returns true only for persistent objects that are neither spawners nor creatures, which keep
  /// native handling; every other case is settled here.
  /// </summary>
  private static bool UseNativeOwnership(ZDO data, long candidate)
  {
    if (!data.Persistent)
      return false;
    if (BountyArrivalRange.IsSpawner(data))
    {
      BountyArrivalRange.Choose(data, candidate);
      return false;
    }
    if (!CreaturePrefabs.IsCreature(data))
      return true;
    // A creature keeps its owner while that owner still qualifies, so a valid owner is never
    // replaced by the candidate.
    long current = data.GetOwner();
    if (!CanOwn(data, current))
      Reassign(data, current, candidate);
    return false;
  }

  /// <summary>
  /// Clears ownership when the candidate doesn't qualify either; an already unowned creature isn't
  /// written again.
  /// </summary>
  private static void Reassign(ZDO creature, long owner, long candidate)
  {
    if (CanOwn(creature, candidate))
      creature.SetOwner(candidate);
    else if (owner != 0)
      creature.SetOwner(0);
  }

  /// <summary>
  /// ApplyRange skips creatures this session owns inside its own active area.
  /// </summary>
  internal static bool ServerKeeps(ZDO creature)
  {
    return creature.GetOwner() == ZDOMan.GetSessionID()
      && ZNetScene.InActiveArea(creature.GetPosition(), ZNet.instance.GetReferencePosition());
  }

  internal static void ApplyRange(ZDOMan manager, Vector3 refPosition, long uid)
  {
    var distance = ZNet.instance.GetSyncedSimulationDistance();
    // Only the near ring around refPosition is scanned, because the far distance is passed as
    // zero.
    manager.FindSectorObjects(ZoneSystem.GetZone(refPosition), new SimulationDistance(distance.NearSimulationDistance, 0, distance.IsClassic), NearObjects, null);
    foreach (var data in NearObjects)
    {
      if (!data.Persistent)
        continue;
      if (BountyArrivalRange.IsSpawner(data))
      {
        BountyArrivalRange.Claim(data, uid);
        continue;
      }
      if (!CreaturePrefabs.IsCreature(data) || ServerKeeps(data))
        continue;
      long current = data.GetOwner();
      if (!CanOwn(data, current))
        Reassign(data, current, uid);
    }
    // Emptying the shared buffer keeps objects from one call out of the next.
    NearObjects.Clear();
  }

  /// <summary>
  /// Uses a box around the zone center with height ignored; its half-width is one zone at near
  /// distance 1 and 1.5 zones otherwise. With a 64-unit zone and near distance 2 outside classic
  /// mode, the point must also lie within 1.75 zones (112): an offset of (90, 90) passes the box
  /// but fails at about 127.
  /// </summary>
  internal static bool NativeActiveArea(Vector3 point, Vector2s center, long owner)
  {
    var peer = owner == ZDOMan.GetSessionID() ? null : ZNet.instance.GetPeer(owner);
    if (owner != ZDOMan.GetSessionID() && peer == null)
      return false;

    var distance = peer == null ? ZNet.instance.GetSyncedSimulationDistance() : peer.m_simulationDistance;
    var delta = point - ZoneSystem.GetZonePos(center);
    delta.y = 0;
    float zone = ZoneSystem.instance.m_zoneSize, distanceMultiplier = distance.NearSimulationDistance == 1 ? 1 : 1.5f;
    if (Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.z)) > distanceMultiplier * zone)
      return false;

    return distance.NearSimulationDistance != 2 || distance.IsClassic || delta.sqrMagnitude < zone * zone * 1.75f * 1.75f;
  }
}
