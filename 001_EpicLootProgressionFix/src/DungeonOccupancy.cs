/*
 * Holds the local player's high-altitude dungeon teleport until the server acknowledges it, and
 * keeps the server's record of where each connected peer is and where it is heading. On a client,
 * ReserveEntry stops TeleportTo for targets above y 3000 and sends an entry request with a fresh
 * id. When the server echoes that id, Admit replays the teleport, and the admitted flag lets the
 * replay through the prefix. Tick reports position and destination every half second and expires
 * requests after 15 seconds. ContainsPlayer and PlayerNear combine local state, peer character
 * objects, reported positions and reference positions to decide whether a zone is occupied or
 * approached.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
internal static class DungeonOccupancy {
    private const string Rpc = "valheim.epiclootprogressionfix.dungeon-position";
    private const string EnterRpc = "valheim.epiclootprogressionfix.dungeon-enter";
    private const string EnteredRpc = "valheim.epiclootprogressionfix.dungeon-enter-ready";
    /// <summary>
    /// Filled only on the server, keyed by peer connection; ContainsPlayer prunes connections that
    /// are no longer among the peers.
    /// </summary>
    private static readonly Dictionary<ZRpc, Presence> positions = new();
    /// <summary>
    /// Reads the player's private teleport cooldown; an entry is only held back once this reaches
    /// 2.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> Cooldown = AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
    /// <summary>
    /// The pending or current teleport target, reported with the position so the server counts the
    /// player in the target zone before arrival.
    /// </summary>
    private static Vector3? destination;
    private static float nextReport;
    private static Entry pending;
    /// <summary>
    /// True only while Admit replays the held teleport, so that ReserveEntry lets this one call
    /// run.
    /// </summary>
    private static bool admitted;

    internal static void Initialize(IntegrationPatches harmony) {
      if (!StarLevelSystem.Installed) return;
      harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)), postfix: new HarmonyMethod(typeof(DungeonOccupancy), nameof(Register)));
      harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TeleportTo)), prefix: new HarmonyMethod(typeof(DungeonOccupancy), nameof(ReserveEntry)),
          postfix: new HarmonyMethod(typeof(DungeonOccupancy), nameof(Entering)));
    }

    private static void Register(ZNet __instance, ZNetPeer peer) {
      if (__instance.IsServer()) {
        // A position report replaces the peer's whole entry, including its destination.
        peer.m_rpc.Register<Vector3, Vector3>(Rpc, (rpc, position, target) => positions[rpc] = new Presence { Position = position, Destination = target });
        peer.m_rpc.Register<string, Vector3>(EnterRpc, (rpc, id, target) => {
          // Records the target before acknowledging, keeping the last reported position or else
          // the peer's reference position, so the server already counts the destination when the
          // client enters.
          positions[rpc] = new Presence { Position = positions.TryGetValue(rpc, out Presence current) ? current.Position : peer.m_refPos, Destination = target };
          rpc.Invoke(EnteredRpc, id);
        });
      } else peer.m_rpc.Register<string>(EnteredRpc, Admit);
    }

    private static bool ReserveEntry(Player __instance, Vector3 pos, Quaternion rot, bool distantTeleport, ref bool __result) {
      if (!DungeonInteriors.Enabled || __instance != Player.m_localPlayer || admitted || ZNet.instance == null
          || ZNet.instance.IsServer() || pos.y <= 3000f) return true;
      if (__instance.IsTeleporting() || Cooldown(__instance) < 2f) return true;
      var server = ZNet.instance.GetServerPeer();
      if (server == null) return true;
      // A request already waiting makes this call fail and be dropped instead of queued.
      __result = false;
      if (pending != null) return false;
      pending = new Entry { Id = Guid.NewGuid().ToString("N"), Position = pos, Rotation = rot, Distant = distantTeleport,
          Requested = Time.realtimeSinceStartup, SummonTransfer = SummonDungeonTravel.Context };
      destination = pos;
      server.m_rpc.Invoke(EnterRpc, pending.Id, pos);
      // The call reports success although the actual teleport happens later in Admit.
      __result = true;
      return false;
    }

    private static void Admit(ZRpc rpc, string id) {
      // Ignores acknowledgements with another id, from any connection but the server's, or when
      // there is no local player.
      if (pending == null || pending.Id != id || ZNet.instance?.GetServerPeer()?.m_rpc != rpc || Player.m_localPlayer == null) return;
      var entering = pending;
      pending = null;
      admitted = true;
      try {
        // Pending is cleared and admitted set before the replay; a false result from InContext
        // drops the destination.
        if (!SummonDungeonTravel.InContext(entering.SummonTransfer, () => Player.m_localPlayer.TeleportTo(entering.Position, entering.Rotation, entering.Distant))) {
          destination = null;
        }
      } finally {
        admitted = false;
        // Runs even if the replay throws, so admitted never stays set and the server hears the
        // outcome.
        Report(Player.m_localPlayer.transform.position);
      }
    }

    /// <summary>
    /// Also runs after Admit's replay; a successful teleport keeps its target and reports at once.
    /// </summary>
    private static void Entering(Player __instance, Vector3 pos, bool __result) {
      if (!DungeonInteriors.Enabled || __instance != Player.m_localPlayer || !__result) return;
      destination = pos;
      Report(__instance.transform.position);
    }

    internal static void Tick() {
      if (Time.realtimeSinceStartup < nextReport || !DungeonInteriors.Enabled || Player.m_localPlayer == null || ZNet.instance == null) return;
      nextReport = Time.realtimeSinceStartup + 0.5f;
      var player = Player.m_localPlayer;
      // Example: a request made at 10.0 s is cancelled on the first tick after 25.0 s, which also
      // cancels its summon context.
      if (pending != null && Time.realtimeSinceStartup - pending.Requested > 15f) {
        SummonDungeonTravel.CancelContext(pending.SummonTransfer);
        pending = null;
        destination = null;
        player.Message(MessageHud.MessageType.Center, "Could not enter the dungeon. Try again.");
      }
      // The destination survives only while a request waits or a teleport is in progress.
      if (pending == null && !player.IsTeleporting()) destination = null;
      Report(player.transform.position);
    }

    private static void Report(Vector3 position) {
      var server = ZNet.instance?.GetServerPeer();
      server?.m_rpc.Invoke(Rpc, position, destination ?? position);
    }

    /// <summary>
    /// Checks the local player and its destination first. Then, for each ready peer, it checks the
    /// character object, plus the reported presence or, if none, the reference position. Peers that
    /// are not ready are still marked seen.
    /// </summary>
    internal static bool ContainsPlayer(Vector2s zone) {
      var network = ZNet.instance;
      if (network == null) return false;
      var player = Player.m_localPlayer;
      if (player != null && (DungeonInteriors.Inside(player.transform.position, zone) || destination.HasValue && DungeonInteriors.Inside(destination.Value, zone))) return true;
      var seen = new HashSet<ZRpc>();
      foreach (var peer in network.GetPeers()) {
        seen.Add(peer.m_rpc);
        if (!peer.IsReady()) continue;
        ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        if (character != null && DungeonInteriors.Inside(character.GetPosition(), zone)) return true;
        if (positions.TryGetValue(peer.m_rpc, out Presence value)) {
          if (DungeonInteriors.Inside(value.Position, zone) || DungeonInteriors.Inside(value.Destination, zone)) return true;
        } else if (DungeonInteriors.Inside(peer.m_refPos, zone)) return true;
      }
      // Stale connections are pruned only when the scan finds no one, since any match returns
      // earlier.
      foreach (var stale in new List<ZRpc>(positions.Keys)) if (!seen.Contains(stale)) positions.Remove(stale);
      return false;
    }

    /// <summary>
    /// Nearness compares zone coordinates on each axis. Example: local simulation distance 4 and
    /// margin 1 give reach 5, so from zone (10,10) a player in (15,5) counts but one in (16,10)
    /// does not.
    /// </summary>
    internal static bool PlayerNear(Vector2s zone, int margin) {
      bool Near(Vector3 position, int reach) {
        var cell = ZoneSystem.GetZone(position);
        return Math.Abs(cell.x - zone.x) <= reach && Math.Abs(cell.y - zone.y) <= reach;
      }
      var network = ZNet.instance;
      if (network == null) return false;
      int localReach = network.GetSyncedSimulationDistance().TotalSimulationDistance;
      var player = Player.m_localPlayer;
      if (player != null && (Near(player.transform.position, localReach + margin) || destination.HasValue && Near(destination.Value, localReach + margin)))
        return true;
      foreach (var peer in network.GetPeers()) {
        // Each peer uses the larger of its own and the local simulation distance; unlike
        // ContainsPlayer, peers that are not ready are included.
        int reach = Math.Max(peer.m_simulationDistance.TotalSimulationDistance, localReach) + margin;
        if (Near(peer.m_refPos, reach)) return true;
        ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        if (character != null && Near(character.GetPosition(), reach)) return true;
        if (positions.TryGetValue(peer.m_rpc, out Presence value) && (Near(value.Position, reach) || Near(value.Destination, reach))) return true;
      }
      return false;
    }

    internal static void Clear() {
      positions.Clear();
      destination = null;
      pending = null;
      admitted = false;
      nextReport = 0f;
    }

    /// <summary>
    /// Everything needed to replay the held teleport, plus the request time for the timeout and the
    /// summon context to cancel.
    /// </summary>
    private sealed class Entry {
      internal string Id;
      internal Vector3 Position;
      internal Quaternion Rotation;
      internal bool Distant;
      internal float Requested;
      internal long SummonTransfer;
    }

    /// <summary>
    /// Destination equals Position when the reporter had no target, because Report sends the
    /// position in its place.
    /// </summary>
    private struct Presence {
      internal Vector3 Position;
      internal Vector3 Destination;
    }
  }
}
