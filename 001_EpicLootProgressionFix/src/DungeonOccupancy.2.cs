/*
 * Tracks where each connected player is and where it is teleporting to, so the server can tell
 * whether a zone has a player in it. On a client, a local TeleportTo aimed above y 3000 is held
 * back by ReserveEntry, which records a single pending Entry and sends EnterRpc. The server stores
 * that target for the connection and answers with EnteredRpc, and Admit then replays the held
 * teleport with admitted set, so the prefix lets it through. Tick reports the player's position
 * every half second and drops a request that gets no answer within 15 seconds. ContainsPlayer
 * checks the local player, then every ready peer, and prunes stored entries for peers that are
 * gone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class DungeonOccupancy
{
    private const string Rpc = "valheim.epiclootprogressionfix.dungeon-position";
    private const string EnterRpc = "valheim.epiclootprogressionfix.dungeon-enter";
    private const string EnteredRpc = "valheim.epiclootprogressionfix.dungeon-enter-ready";

    /// <summary>
    /// A connection's last reported position and teleport target; Report sends the position as the
    /// target when no destination is set, so both fields can hold the same point.
    /// </summary>
    private struct Presence
    {
        internal Vector3 Position;
        internal Vector3 Destination;
    }
    /// <summary>
    /// Reads Player's private m_teleportCooldown; ReserveEntry only holds a teleport back once this
    /// value is at least 2.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> Cooldown =
        AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
    /// <summary>
    /// Server-side, keyed by connection; entries go away only in ContainsPlayer's pruning or in
    /// Clear.
    /// </summary>
    private static readonly Dictionary<ZRpc, Presence> positions = new();
    /// <summary>
    /// The local player's in-flight target, sent with every Report and checked by the local test in
    /// ContainsPlayer.
    /// </summary>
    private static Vector3? destination;
    private static float nextReport;
    /// <summary>
    /// At most one held entry waits for the server's reply; further entry attempts return false
    /// until it is answered or times out.
    /// </summary>
    private static Entry pending;
    /// <summary>
    /// True only while Admit replays TeleportTo, so ReserveEntry does not intercept that call a
    /// second time.
    /// </summary>
    private static bool admitted;
    private sealed class Entry
    {
        internal string Id;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal bool Distant;
        internal float Requested;
    }
    internal static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            postfix: new HarmonyMethod(typeof(DungeonOccupancy), nameof(Register)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TeleportTo)),
            prefix: new HarmonyMethod(typeof(DungeonOccupancy), nameof(ReserveEntry)),
            postfix: new HarmonyMethod(typeof(DungeonOccupancy), nameof(Entering)));
    }
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
            peer.m_rpc.Register<Vector3, Vector3>(Rpc, (ZRpc rpc, Vector3 position, Vector3 target) =>
                positions[rpc] = new() { Position = position, Destination = target });
        if (__instance.IsServer())
            peer.m_rpc.Register<string, Vector3>(EnterRpc, (ZRpc rpc, string id, Vector3 target) =>
            {
                // A connection that has not reported yet falls back to the peer's reference
                // position.
                Vector3 position = positions.TryGetValue(rpc, out Presence presence)
                    ? presence.Position
                    : peer.m_refPos;
                // The target is stored before the reply is sent, so ContainsPlayer already counts
                // the zone while the client is still on its way.
                positions[rpc] = new() { Position = position, Destination = target };
                rpc.Invoke(EnteredRpc, id);
            });
        else
            peer.m_rpc.Register<string>(EnteredRpc, Admit);
    }
    private static bool ReserveEntry(Player __instance, Vector3 pos, Quaternion rot,
        bool distantTeleport, ref bool __result)
    {
        // Any of these cases lets the original TeleportTo run unchanged.
        if (!DungeonInteriors.Enabled || __instance != Player.m_localPlayer || admitted
            || ZNet.instance == null || ZNet.instance.IsServer() || pos.y <= 3000f
            || __instance.IsTeleporting() || Cooldown(__instance) < 2f
            || ZNet.instance.GetServerPeer() is not { } server)
            return true;
        // If a request is already pending, the caller gets false and nothing is sent.
        __result = false;
        if (pending != null)
            return false;
        pending = new()
        {
            Id = Guid.NewGuid().ToString("N"), Position = pos, Rotation = rot,
            Distant = distantTeleport, Requested = Time.realtimeSinceStartup
        };
        destination = pos;
        server.m_rpc.Invoke(EnterRpc, pending.Id, pos);
        __result = true;
        return false;
    }
    private static void Admit(ZRpc rpc, string id)
    {
        // Replies with an old id, from a connection other than the server, or arriving with no
        // local player are ignored.
        if (pending == null || pending.Id != id || ZNet.instance?.GetServerPeer()?.m_rpc != rpc
            || Player.m_localPlayer == null)
            return;
        Entry entry = pending;
        pending = null;
        admitted = true;
        // The finally block clears admitted even if TeleportTo throws, then reports the resulting
        // position straight away.
        try
        {
            if (!Player.m_localPlayer.TeleportTo(entry.Position, entry.Rotation, entry.Distant))
                destination = null;
        }
        finally
        {
            admitted = false;
            Report(Player.m_localPlayer.transform.position);
        }
    }
    private static void Entering(Player __instance, Vector3 pos, bool __result)
    {
        if (!DungeonInteriors.Enabled || __instance != Player.m_localPlayer || !__result)
            return;
        // Only targets above y 3000 are kept; any other successful teleport clears the
        // destination.
        destination = pos.y <= 3000f ? null : pos;
        Report(__instance.transform.position);
    }

    internal static void Tick()
    {
        if (!DungeonInteriors.Enabled || Player.m_localPlayer == null || ZNet.instance == null
            || Time.realtimeSinceStartup < nextReport)
            return;
        nextReport = Time.realtimeSinceStartup + .5f;
        Player localPlayer = Player.m_localPlayer;
        // Example: a request made at 100 s is dropped at the first tick after 115 s, and the
        // player is told to try again.
        if (pending != null && Time.realtimeSinceStartup - pending.Requested > 15f)
        {
            pending = null;
            destination = null;
            localPlayer.Message(MessageHud.MessageType.Center, "Could not enter the dungeon. Try again.");
        }
        // With no pending request, the target stops counting once the player is no longer
        // teleporting.
        if (pending == null && !localPlayer.IsTeleporting())
            destination = null;
        Report(localPlayer.transform.position);
    }
    private static void Report(Vector3 position)
    {
        if (ZNet.instance?.GetServerPeer() is { } server)
            server.m_rpc.Invoke(Rpc, position, destination ?? position);
    }
    internal static bool ContainsPlayer(Vector2s zone)
    {
        ZNet network = ZNet.instance;
        if (network == null)
            return false;
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer != null
            && (DungeonInteriors.Inside(localPlayer.transform.position, zone)
                || destination.HasValue && DungeonInteriors.Inside(destination.Value, zone)))
            return true;
        List<ZNetPeer> peers = network.GetPeers();
        // Every peer's connection is added, even peers that are not ready yet, so their stored
        // entries survive the pruning below.
        HashSet<ZRpc> active = new();
        foreach (ZNetPeer peer in peers)
        {
            active.Add(peer.m_rpc);
            if (!peer.IsReady())
                continue;
            ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (character != null && DungeonInteriors.Inside(character.GetPosition(), zone))
                return true;
            // A reported position or target takes priority; the reference position is used only
            // when the peer has no entry.
            if (positions.TryGetValue(peer.m_rpc, out Presence presence))
            {
                if (DungeonInteriors.Inside(presence.Position, zone)
                    || DungeonInteriors.Inside(presence.Destination, zone))
                    return true;
            }
            else if (DungeonInteriors.Inside(peer.m_refPos, zone))
                return true;
        }
        // Pruning happens only when no player matched, because each match returns early. The keys
        // are copied so entries can be removed during the loop.
        foreach (ZRpc stale in new List<ZRpc>(positions.Keys))
            if (!active.Contains(stale))
                positions.Remove(stale);
        return false;
    }
    /// <summary>
    /// Resets all static state, both the server-side map and the client's pending request.
    /// </summary>
    internal static void Clear()
    {
        positions.Clear();
        destination = null;
        pending = null;
        admitted = false;
        nextReport = 0f;
    }
}
