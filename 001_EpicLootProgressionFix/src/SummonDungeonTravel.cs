/*
 * Moves a player's followers through dungeon doors using a handshake that the server coordinates.
 * When the local player uses a door, the Interact prefix swallows the use, picks the following
 * creatures on the same side and sends a Begin request. The server checks the route, rebuilt from
 * the location prefab, and opens a Trip. Each Tick the server sends Prepare to the creatures'
 * owners, then Enter to the traveler once every creature is prepared or gone, and the traveler
 * replays the door use under the trip's token. After arrival, owners move creatures one at a time
 * onto clear floor and reply, until End closes the trip. All state lives in static collections, so
 * Tick must run regularly and Clear resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class SummonDungeonTravel
{
    /// <summary>
    /// Operations sent to the server; the first byte of every request packet holds one of these.
    /// Begin, Arrived and Cancel come from the traveling player; Prepared, Moved, NeedGeometry and
    /// Rejected come from whoever owns a creature.
    /// </summary>
    private enum Request : byte { Begin, Arrived, Cancel, Prepared, Moved, NeedGeometry, Rejected }
    /// <summary>
    /// Pending is the zero value, so a new Target starts pending; Moved and Gone are final outcomes
    /// that stop the server from working on that creature.
    /// </summary>
    private enum Result : byte { Pending, Moved, Gone }
    /// <summary>
    /// Operations the server sends to clients, written as the first byte of each delivery packet.
    /// </summary>
    private enum Delivery : byte { Prepare, Enter, Move, End }
    private const string RequestRpc = "valheim.epiclootprogressionfix.summon-dungeon-request";
    private const string DeliveryRpc = "valheim.epiclootprogressionfix.summon-dungeon-delivery";
    /// <summary>
    /// A ZDO value holding network-time ticks five seconds after a move, during which
    /// KeepSelectedSummon keeps a staff summon from being unsummoned by distance.
    /// </summary>
    private static readonly int SettlingKey = "valheim.epiclootprogressionfix.dungeon-settling".GetStableHashCode();
    /// <summary>
    /// Stores a Completion string in the creature's ZDO once it has been moved for a trip, so every
    /// peer can see that the move happened under that exact token.
    /// </summary>
    private const string MovedKey = "valheim.epiclootprogressionfix.dungeon-move";
    /// <summary>
    /// Absolute network-time ticks at which a summoned bat expires, kept in its ZDO so a new
    /// instance on another peer can restore the same deadline.
    /// </summary>
    private const string BatExpiryKey = "valheim.epiclootprogressionfix.dungeon-bat-expiry";
    /// <summary>
    /// Lifetime is in seconds and bounds trips, local trips, leases and how long a closed token is
    /// remembered. DoorRange is both the base of a door's reach and the search limit around the
    /// arrival point; Step is the grid spacing of the floor search.
    /// </summary>
    private const float Lifetime = 30f, DoorRange = 10f, ArrivalRange = 3f, Step = 1f, SearchRadius = 10f;
    /// <summary>
    /// FloorMask includes terrain so floor rays can land on the ground. SolidMask leaves terrain
    /// out, so the line and capsule checks in WalkTo only treat built or static objects as
    /// blocking.
    /// </summary>
    private static readonly int FloorMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "piece_nonsolid");
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid");
    /// <summary>
    /// Server side: open trips keyed by their token.
    /// </summary>
    private static readonly Dictionary<long, Trip> Trips = new();
    /// <summary>
    /// Server side: highest Begin request number accepted per sender, so a repeated or older
    /// request is ignored.
    /// </summary>
    private static readonly Dictionary<long, long> LastRequests = new();
    /// <summary>
    /// Per-creature state on the client that owns or may come to own a creature, filled by Prepare
    /// and Move deliveries.
    /// </summary>
    private static readonly Dictionary<ZDOID, Held> HeldCreatures = new();
    /// <summary>
    /// Tokens of ended trips, kept for Lifetime seconds so late Prepare or Move packets for them
    /// are dropped. Every entry is queued with the same delay, so Closing stays in removal order
    /// and Tick only has to look at its head.
    /// </summary>
    private static readonly HashSet<long> Closed = new();
    private static readonly Queue<(long Token, float Remove)> Closing = new();
    /// <summary>
    /// Holds the Time.time deadline of each bat timer's latest Trigger. The weak table lets an
    /// entry disappear along with its component.
    /// </summary>
    private static readonly ConditionalWeakTable<TimedDestruction, Timer> BatTimers = new();
    /// <summary>
    /// Delegate for ZoneSystem.GetLocation(int), used to turn a proxy's stored location hash into
    /// its location entry.
    /// </summary>
    private static readonly Func<ZoneSystem, int, ZoneSystem.ZoneLocation> LocationPrefab =
        AccessTools.MethodDelegate<Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(
            AccessTools.Method(typeof(ZoneSystem), "GetLocation", [typeof(int)]));
    private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> Path = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
    private static readonly AccessTools.FieldRef<Player, float> TeleportCooldown = AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");
    private static readonly Action<BaseAI> ResetPatrol = AccessTools.MethodDelegate<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "ResetPatrolPoint"));
    private static readonly Action<BaseAI> SetPatrol = AccessTools.MethodDelegate<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", Type.EmptyTypes));
    /// <summary>
    /// The one door trip the local player has in progress, or null; a new trip replaces it only
    /// after Through or a cancel.
    /// </summary>
    private static LocalTrip local;
    /// <summary>
    /// requestSequence numbers this client's Begin requests. tokenSequence numbers server trips
    /// starting at 1, so a token of 0 means none has been assigned yet.
    /// </summary>
    private static long requestSequence, tokenSequence;
    /// <summary>
    /// True only while ReceiveDelivery replays the door use, so the Interact prefix lets that call
    /// through to the game.
    /// </summary>
    private static bool replaying;
    /// <summary>
    /// The server loop in Tick runs at most every 0.1 seconds of real time.
    /// </summary>
    private static float nextServerTick;
    /// <summary>
    /// Token of the trip whose teleport is being started, set only inside InContext.
    /// TeleportAttempted compares it with the local trip's token.
    /// </summary>
    [ThreadStatic] private static long context;

    internal static long Context => context;

    /// <summary>
    /// Sets the context token for the length of one call and restores the earlier value in finally,
    /// even when the call throws, so nested calls also unwind correctly.
    /// </summary>
    internal static bool InContext(long token, Func<bool> action)
    {
        var previous = context;
        context = token;
        try { return action(); }
        finally { context = previous; }
    }

    internal static void Initialize(IntegrationPatches patches)
    {
        HarmonyMethod Hook(string name) => new(typeof(SummonDungeonTravel), name);
        // Prefix on door use; it starts trips and swallows the first use.
        patches.Patch(AccessTools.Method(typeof(Teleport), nameof(Teleport.Interact)), prefix: Hook(nameof(Interact)));
        // Postfix that sees whether the replayed teleport really started.
        patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.TeleportTo)), postfix: Hook(nameof(TeleportAttempted)));
        // Prefix that can skip the game's unsummon logic for staff followers that are held or
        // settling.
        patches.Patch(AccessTools.Method(typeof(Tameable), "UpdateSummon"), prefix: Hook(nameof(KeepSelectedSummon)));
        // Registers the request and delivery RPCs on each new connection.
        patches.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: Hook(nameof(Register)));
        patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect), [typeof(ZNetPeer)]), prefix: Hook(nameof(Disconnecting)));
        patches.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), postfix: Hook(nameof(Clear)));
        // Adds held creatures and door proxies to the list of nearby objects so their instances
        // stay loaded during a trip.
        patches.Patch(AccessTools.Method(typeof(ZNetScene), "RemoveObjects"), prefix: Hook(nameof(KeepReplicas)));
        // Widens ownership rules so a creature can be handed to the traveler.
        patches.Patch(AccessTools.Method(typeof(CreatureOwnership), "CanOwn"), postfix: Hook(nameof(KeepTransferOwner)));
        // Both Trigger overloads and Awake are patched so every bat timer start is recorded and
        // restored.
        patches.Patch(AccessTools.Method(typeof(TimedDestruction), "Trigger", Type.EmptyTypes), postfix: Hook(nameof(TimerStarted)));
        patches.Patch(AccessTools.Method(typeof(TimedDestruction), "Trigger", [typeof(float)]), postfix: Hook(nameof(TimerStartedWithDelay)));
        patches.Patch(AccessTools.Method(typeof(TimedDestruction), "Awake"), postfix: Hook(nameof(RestoreBatTimer)));
    }

    /// <summary>
    /// A NaN or infinite component makes sqrMagnitude NaN or infinite. Components so large that
    /// their square overflows are also rejected.
    /// </summary>
    private static bool Finite(Vector3 value) => !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude);
    /// <summary>
    /// Only TimedDestruction components on a character whose prefab is EL_TamedBat take part in the
    /// bat timer handling.
    /// </summary>
    private static bool BatTimer(TimedDestruction timer) => timer.GetComponent<Character>() && Utils.GetPrefabName(timer.gameObject) == "EL_TamedBat";
    private static void TimerStarted(TimedDestruction __instance) => TimerStartedWithDelay(__instance, __instance.m_timeout);
    /// <summary>
    /// Records when the timer will fire. For example, Trigger(60) at Time.time 100 records a
    /// deadline of 160.
    /// </summary>
    private static void TimerStartedWithDelay(TimedDestruction __instance, float timeout)
    {
        if (BatTimer(__instance)) BatTimers.GetValue(__instance, _ => new Timer()).Deadline = Time.time + timeout;
    }

    /// <summary>
    /// When a bat instance wakes, it takes the expiry stored in its ZDO. This only has an effect if
    /// a Trigger was already recorded for this instance.
    /// </summary>
    private static void RestoreBatTimer(TimedDestruction __instance)
    {
        if (!BatTimer(__instance) || !ZNet.instance) return;
        var data = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (data != null) ApplyBatTimer(__instance, data.GetLong(BatExpiryKey));
    }

    /// <summary>
    /// Converts the network-tick expiry to seconds left, at 10,000,000 ticks per second, and clamps
    /// it at zero. It only ever shortens a timer: with 12 s left in the ZDO and a recorded deadline
    /// 30 s away, it cancels DestroyNow and triggers again with 12. That new Trigger passes through
    /// TimerStartedWithDelay, so the recorded deadline becomes now+12 and later calls return early
    /// within the 0.02 s tolerance.
    /// </summary>
    private static void ApplyBatTimer(TimedDestruction timer, long expiry)
    {
        if (expiry <= 0 || !BatTimers.TryGetValue(timer, out var recorded)) return;
        var seconds = Mathf.Max(0f, (expiry - ZNet.instance.GetTime().Ticks) / 10_000_000f);
        if (recorded.Deadline <= Time.time + seconds + .02f) return;
        timer.CancelInvoke("DestroyNow");
        timer.Trigger(seconds);
    }

    /// <summary>
    /// A ZDO without a health value counts as alive, because the default of 1 is read.
    /// </summary>
    private static bool Alive(ZDO data) => data != null && !data.GetBool(ZDOVars.s_dead) && data.GetFloat(ZDOVars.s_health, 1f) > 0f;
    private static bool StaffFollower(ZDO data)
    {
        var staff = SummonOwnership.StaffFor(data);
        return staff is "StaffSkeleton" or "StaffSpiritCaller";
    }

    private static bool Travels(ZDO data) => StaffFollower(data) || Companions.IsTame(data);

    /// <summary>
    /// Decides whether a creature ZDO belongs to the player. A bat belongs only to its summoner id.
    /// Other creatures must be tamed, able to travel and following the name. A staff follower with
    /// a recorded owner must match that owner, and one with another recorded owner is refused.
    /// Otherwise the name must resolve to exactly one player id equal to the player: ready peers
    /// plus the host's own player on the server, loaded players on a client. Two players sharing a
    /// name therefore make this false.
    /// </summary>
    private static bool Belongs(ZDO data, long player, string name)
    {
        if (!Alive(data) || TameRiding.HoldingPosition(data)) return false;
        var bat = SummonedBats.SummonerId(data);
        if (bat != 0) return bat == player;
        if (!Travels(data) || !data.GetBool(ZDOVars.s_tamed) || data.GetString(ZDOVars.s_follow) != name) return false;
        if (StaffFollower(data))
        {
            if (SummonOwnership.Recorded(data, player, SummonOwnership.StaffFor(data))) return true;
            if (!SummonOwnership.Unrecorded(data)) return false;
        }
        var identities = ZNet.instance.IsServer()
            ? ZNet.instance.GetPeers().Where(peer => peer.IsReady() && peer.m_playerName == name)
                .Select(peer => ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0).ToList()
            : Player.GetAllPlayers().Where(actor => actor.GetPlayerName() == name).Select(actor => actor.GetPlayerID()).ToList();
        if (ZNet.instance.IsServer() && Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == name) identities.Add(Player.m_localPlayer.GetPlayerID());
        return identities.Count == 1 && identities[0] == player;
    }

    /// <summary>
    /// Heights above 3000 are treated as the interior side. The position and the route's start must
    /// be on the same side, and an interior position must also lie in the interior of the route's
    /// zone.
    /// </summary>
    private static bool SameSide(Vector3 position, Route route) => position.y > 3000f == route.From.y > 3000f &&
        (position.y <= 3000f || DungeonInteriors.Inside(position, route.Zone));
    /// <summary>
    /// When this client owns the creature, its AI's follow target must be unset or the player. On
    /// other clients the local AI target is not checked, so only the summoner id or the ZDO follow
    /// name decides.
    /// </summary>
    private static bool Follows(Character creature, Player player)
    {
        var creatureView = GameFields.CharacterView(creature);
        var target = creature.GetComponent<MonsterAI>()?.GetFollowTarget();
        if (!creatureView || !creatureView.IsValid()) return false;
        if (SummonedBats.SummonerId(creature) == player.GetPlayerID()) return !creatureView.IsOwner() || !target || target == player.gameObject;
        return creatureView.GetZDO().GetString(ZDOVars.s_follow) == player.GetPlayerName() && (!creatureView.IsOwner() || !target || target == player.gameObject);
    }

    /// <summary>
    /// Builds the world matrix of a door in a location placed at position and rotation, by
    /// multiplying the local transforms of every node from the prefab root down to the door.
    /// worldRotation collects the same rotations without scale.
    /// </summary>
    internal static Matrix4x4 LocationMatrix(Transform door, Transform root, Location location, Vector3 position, Quaternion rotation, out Quaternion worldRotation)
    {
        var path = new List<Transform>();
        for (var next = door; next != root; next = next.parent)
        {
            // Climbing the parents reached null before the root, so the door is not inside this
            // prefab.
            if (!next) throw new InvalidOperationException("A dungeon doorway is outside its location prefab.");
            path.Add(next);
        }
        // The path was collected child-first; reversing it makes the multiplication run
        // parent-first.
        path.Reverse();
        var reposition = location.m_useCustomInteriorTransform && location.m_interiorTransform && location.m_generator;
        var offset = Vector3.zero;
        // A custom interior is placed relative to its zone instead of the entrance. The offset
        // carries it from the proxy position to zone origin + interior local position + generator
        // local position, expressed in the location's rotated frame, keeping the interior's own
        // local height.
        if (reposition)
        {
            var local = location.m_interiorTransform.localPosition;
            var exterior = ZoneSystem.GetZonePos(ZoneSystem.GetZone(position)) + local + location.m_generator.transform.localPosition - position;
            offset = Quaternion.Inverse(rotation) * exterior;
            offset.y = local.y;
        }
        var matrix = Matrix4x4.TRS(position, rotation, root.localScale);
        worldRotation = rotation;
        foreach (var transform in path)
        {
            var localPosition = transform.localPosition;
            var localRotation = transform.localRotation;
            // The generator's own offset is already part of the offset, so it is zeroed here to
            // avoid counting it twice.
            if (reposition && transform == location.m_generator.transform) localPosition = Vector3.zero;
            if (reposition && transform == location.m_interiorTransform)
            {
                localPosition = offset;
                // The inverse rotation cancels the location's rotation, so the interior keeps
                // world alignment whichever way the entrance faces.
                localRotation = Quaternion.Inverse(rotation);
            }
            matrix *= Matrix4x4.TRS(localPosition, localRotation, transform.localScale);
            worldRotation *= localRotation;
        }
        return matrix;
    }

    /// <summary>
    /// The point one unit forward and one unit down from the door's origin in the door's rotation.
    /// The same formula gives the anchor in DoorReach.
    /// </summary>
    private static Vector3 DoorPoint(Matrix4x4 matrix, Quaternion rotation) => (Vector3)matrix.GetColumn(3) + rotation * (Vector3.forward - Vector3.up);
    /// <summary>
    /// Reach is DoorRange plus the farthest extent of any door collider from the anchor: the
    /// distance to the collider's scaled center plus half the diagonal of its scaled size. For
    /// example, a box whose center is 2 m away with size (2, 2, 0.2) at scale 1 adds 2 + 2.83/2 ≈
    /// 3.42, for a reach of about 13.42.
    /// </summary>
    private static float DoorReach(Teleport door)
    {
        var anchor = door.transform.position + door.transform.forward - door.transform.up;
        var reach = 0f;
        foreach (var collider in door.GetComponentsInChildren<Collider>(true))
        {
            var center = Vector3.zero;
            var size = Vector3.zero;
            if (collider is BoxCollider box) { center = box.center; size = box.size; }
            else if (collider is SphereCollider sphere) { center = sphere.center; size = Vector3.one * sphere.radius * 2f; }
            else if (collider is CapsuleCollider capsule) { center = capsule.center; size = Vector3.one * Mathf.Max(capsule.height, capsule.radius * 2f); }
            else if (collider is MeshCollider mesh && mesh.sharedMesh) { center = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; }
            // Each collider type is reduced to a center and a box size. Other collider types, or a
            // mesh collider without a mesh, count only their center distance.
            reach = Mathf.Max(reach, Vector3.Distance(anchor, collider.transform.TransformPoint(center)) + Vector3.Scale(size, collider.transform.lossyScale).magnitude / 2f);
        }
        return DoorRange + reach;
    }

    /// <summary>
    /// Rebuilds a door's route from the location prefab, using the position and rotation stored in
    /// the proxy ZDO, so the server can check it without the door's instance. The door index must
    /// follow the same order of Teleport components as the live proxy in Interact. The target must
    /// be another Teleport in the same prefab.
    /// </summary>
    private static bool ReadRoute(ZDOID proxyId, int doorIndex, out Route route)
    {
        route = null;
        var proxy = ZDOMan.instance.GetZDO(proxyId);
        if (proxy == null || proxy.GetPrefab() != ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode()) return false;
        var location = LocationPrefab(ZoneSystem.instance, proxy.GetInt(ZDOVars.s_location));
        if (location == null) return false;
        // Load and the Release in finally are paired, so every exit path, including the early
        // returns, releases the asset.
        location.m_prefab.Load();
        try
        {
            var prefab = location.m_prefab.Asset;
            var script = prefab.GetComponent<Location>();
            var doors = prefab.GetComponentsInChildren<Teleport>(true);
            if (doorIndex < 0 || doorIndex >= doors.Length || !doors[doorIndex].m_targetPoint) return false;
            var targetIndex = Array.IndexOf(doors, doors[doorIndex].m_targetPoint);
            if (targetIndex < 0) return false;
            var from = LocationMatrix(doors[doorIndex].transform, prefab.transform, script, proxy.GetPosition(), proxy.GetRotation(), out var fromRotation);
            var to = LocationMatrix(doors[targetIndex].transform, prefab.transform, script, proxy.GetPosition(), proxy.GetRotation(), out var toRotation);
            var fromPoint = DoorPoint(from, fromRotation);
            var toPoint = DoorPoint(to, toRotation);
            // A route counts only if its two ends lie on opposite sides of the 3000 height line,
            // which rules out door pairs that both lead outside or both lead inside.
            if (!Finite(fromPoint) || !Finite(toPoint) || fromPoint.y > 3000f == toPoint.y > 3000f) return false;
            var zone = ZoneSystem.GetZone(proxy.GetPosition());
            // When the trip starts inside an interior and StarLevelSystem is installed, the
            // interior is located first so later SameSide checks can use it.
            if (fromPoint.y > 3000f && StarLevelSystem.Installed) DungeonInteriors.LocateInterior(zone, proxy, location);
            route = new Route
            {
                Proxy = proxyId, Door = doorIndex, Target = targetIndex, From = fromPoint, To = toPoint, Rotation = toRotation,
                Zone = zone, Reach = DoorReach(doors[doorIndex])
            };
            return true;
        }
        finally { location.m_prefab.Release(); }
    }

    /// <summary>
    /// Returning true runs the game's own door use. The prefix only acts on a fresh use by the
    /// local, owning player whose teleport cooldown is at least 2, and never during the replay.
    /// </summary>
    private static bool Interact(Teleport __instance, Humanoid character, bool hold, ref bool __result)
    {
        if (replaying || hold || character != Player.m_localPlayer || !__instance.m_targetPoint || character.IsTeleporting()) return true;
        if (!character.IsOwner() || TeleportCooldown((Player)character) < 2f) return true;
        // While an earlier trip's creatures have not all come through, the use is swallowed and
        // reports failure. Once they have, the old trip is cancelled and a new one starts.
        if (local != null)
        {
            if (!Through(local)) { __result = false; return false; }
            CancelLocal();
        }
        var player = (Player)character;
        // With the NoBossPortals key set, using the doors inside an active boss dungeon falls back
        // to the game's own handling, without followers.
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) && player.InInterior() && Location.IsInsideActiveBossDungeon(player.transform.position)) return true;
        var proxy = __instance.GetComponentInParent<LocationProxy>();
        var view = proxy ? proxy.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return true;
        // The door's position among the live proxy's Teleport components, which ReadRoute looks up
        // again in the prefab.
        var door = Array.IndexOf(proxy.GetComponentsInChildren<Teleport>(true), __instance);
        if (!ReadRoute(view.GetZDO().m_uid, door, out var route)) return true;
        // Picks living creatures that nobody rides and that are not holding position. Each must
        // follow this player and be the player's bat, a tame, or a staff follower owned by the
        // player, and must stand on the same side and within the player's simulation area.
        var creatures = Character.GetAllCharacters().Where(creature => creature && !creature.IsDead() && !creature.HaveRider() && !TameRiding.HoldingPosition(creature) &&
            Follows(creature, player) && (SummonedBats.SummonerId(creature) == player.GetPlayerID() || Companions.IsTame(creature) ||
            (SummonOwnership.IsFollower(creature) && SummonOwnership.TryGet(creature, out var owner, out _) && owner == player.GetPlayerID())) &&
            SameSide(creature.transform.position, route) && SummonedBats.WithinSimulation(player, creature)).ToArray();
        if (creatures.Length == 0) return true;
        local = new LocalTrip { Request = ++requestSequence, Actor = player.GetZDOID(), Door = __instance, Route = route, Expires = Time.realtimeSinceStartup + Lifetime };
        foreach (var creature in creatures) local.Selected.Add(creature.GetZDOID());
        // Begin layout: operation, request number, proxy id, door index, count, then each
        // creature's id and data revision. ForceSendZDO pushes each creature's latest state to the
        // server, which waits until it holds at least that revision.
        var packet = Packet(Request.Begin);
        packet.Write(local.Request);
        packet.Write(route.Proxy);
        packet.Write(route.Door);
        packet.Write(local.Selected.Count);
        foreach (var creature in creatures)
        {
            var data = GameFields.CharacterView(creature).GetZDO();
            packet.Write(data.m_uid);
            packet.Write(data.DataRevision);
            ZDOMan.instance.ForceSendZDO(data.m_uid);
        }
        SendRequest(packet);
        // Reports the use as handled while skipping the game's teleport; the player only moves
        // once Enter arrives and the use is replayed.
        __result = true;
        return false;
    }

    /// <summary>
    /// A teleport made under this trip's token toward its destination either starts the trip or, if
    /// it failed, cancels it. Requiring a non-zero token stops an empty context from matching. Any
    /// other successful teleport while a trip is open cancels the trip.
    /// </summary>
    private static void TeleportAttempted(Player __instance, Vector3 pos, bool distantTeleport, bool __result)
    {
        if (__instance != Player.m_localPlayer || local == null) return;
        if (context == local.Token && local.Token != 0 && !distantTeleport && Vector3.Distance(pos, local.Route.To) <= .1f)
        {
            if (!__result) CancelLocal();
            else if (__instance.IsTeleporting()) local.Started = true;
        }
        else if (__result) CancelLocal();
    }

    internal static void CancelContext(long token)
    {
        if (local != null && local.Token == token) CancelLocal();
    }

    private static ZPackage Packet(Request operation) { var packet = new ZPackage(); packet.Write((byte)operation); return packet; }
    private static ZPackage Packet(Delivery operation) { var packet = new ZPackage(); packet.Write((byte)operation); return packet; }
    /// <summary>
    /// On the host, the request is read straight from the packet, rewound to the start, instead of
    /// going over the network.
    /// </summary>
    private static void SendRequest(ZPackage packet)
    {
        if (ZNet.instance.IsServer()) { packet.SetPos(0); ReceiveRequest(null, packet); }
        else ZNet.instance.GetServerPeer()?.m_rpc.Invoke(RequestRpc, packet);
    }

    /// <summary>
    /// Delivers to one peer by session id, or reads the packet locally when that id is this peer's
    /// own.
    /// </summary>
    private static void Send(long owner, ZPackage packet)
    {
        if (owner == ZDOMan.GetSessionID()) { packet.SetPos(0); ReceiveDelivery(packet); }
        else ZNet.instance.GetPeer(owner)?.m_rpc.Invoke(DeliveryRpc, packet);
    }

    /// <summary>
    /// The server accepts requests only on the matching peer's connection, once that peer is ready
    /// and is not the server. It also re-sends Prepare for every pending target that has already
    /// been prepared, so a peer that connects mid-trip can take ownership and later gets End.
    /// Clients accept deliveries only from their server connection.
    /// </summary>
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
        {
            peer.m_rpc.Register<ZPackage>(RequestRpc, (rpc, packet) =>
            {
                if (rpc == peer.m_rpc && peer.IsReady() && rpc.IsConnected() && !peer.m_server) ReceiveRequest(peer, packet);
            });
            foreach (var trip in Trips.Values)
                foreach (var target in trip.Targets.Where(value => value.Result == 0 && value.PrepareSent != 0))
                {
                    var packet = Packet(Delivery.Prepare);
                    WriteHeld(packet, trip, target);
                    peer.m_rpc.Invoke(DeliveryRpc, packet);
                    trip.Connections.Add(peer.m_rpc);
                }
        }
        else if (peer.m_server)
            peer.m_rpc.Register<ZPackage>(DeliveryRpc, (rpc, packet) =>
            {
                if (ZNet.instance.GetServerPeer()?.m_rpc == rpc) ReceiveDelivery(packet);
            });
    }

    private static void ReceiveRequest(ZNetPeer peer, ZPackage packet)
    {
        // Packets over 64 KiB are ignored. The host's own requests have no peer and use its
        // session id as sender.
        if (!ZNet.instance.IsServer() || packet.Size() > 65536) return;
        var sender = peer != null ? peer.m_uid : ZDOMan.GetSessionID();
        try
        {
            var operation = (Request)packet.ReadByte();
            if (operation == Request.Begin)
            {
                var request = packet.ReadLong();
                // Begin is refused when the request number is not positive, the sender already has
                // an open trip, or the number is not above the last accepted one.
                if (request <= 0 || Trips.Values.Any(trip => trip.Peer == sender) || (LastRequests.TryGetValue(sender, out var previous) && request <= previous)) return;
                var door = packet.ReadZDOID();
                var doorIndex = packet.ReadInt();
                var count = packet.ReadInt();
                // Each entry is a 12-byte ZDOID plus a 4-byte revision, so the count cannot exceed
                // the packet size divided by 16. A 1,000-byte packet allows at most 62 entries.
                if (count < 0 || count > packet.Size() / 16) return;
                var targets = new Dictionary<ZDOID, uint>();
                // Keyed by id, so a repeated creature id keeps only its last revision.
                for (var i = 0; i < count; i++) targets[packet.ReadZDOID()] = packet.ReadUInt();
                var actor = peer == null ? GameFields.CharacterView(Player.m_localPlayer)?.GetZDO() : ZDOMan.instance.GetZDO(peer.m_characterID);
                // The sender must own a living player object with a player id, at a finite
                // position within the door's reach. The request number is stored only after these
                // checks pass.
                if (!Alive(actor) || actor.GetLong(ZDOVars.s_playerID) == 0 || actor.GetOwner() != sender || !Finite(actor.GetPosition()) ||
                    !ReadRoute(door, doorIndex, out var route) || Vector3.Distance(actor.GetPosition(), route.From) > route.Reach) return;
                LastRequests[sender] = request;
                var trip = new Trip
                {
                    Token = ++tokenSequence, Request = request, Actor = actor.m_uid, Peer = sender,
                    Player = actor.GetLong(ZDOVars.s_playerID), Name = peer?.m_playerName ?? Player.m_localPlayer.GetPlayerName(), Route = route,
                    Created = Time.realtimeSinceStartup, Expires = Time.realtimeSinceStartup + Lifetime, Lease = ZNet.instance.GetTime().AddSeconds(Lifetime).Ticks
                };
                if (peer != null) trip.Connections.Add(peer.m_rpc);
                foreach (var value in targets) trip.Targets.Add(new Target { Id = value.Key, MinimumRevision = value.Value });
                Trips.Add(trip.Token, trip);
                return;
            }
            var token = packet.ReadLong();
            // A cancel sent before the client learned its token carries token 0 and is matched by
            // request number instead.
            if (operation == Request.Cancel && token == 0)
            {
                var request = packet.ReadLong();
                var trip = Trips.Values.FirstOrDefault(trip => trip.Peer == sender && trip.Request == request);
                if (trip != null) End(trip, false);
                return;
            }
            if (!Trips.TryGetValue(token, out var held)) return;
            if (operation == Request.Arrived || operation == Request.Cancel)
            {
                // Only the trip's own sender, using the same player object, may report arrival or
                // cancel.
                if (sender != held.Peer || (peer != null && peer.m_characterID != held.Actor)) return;
                if (operation == Request.Cancel) End(held, false); else held.ArrivalReported = true;
                return;
            }

            var id = packet.ReadZDOID();
            var target = held.Targets.FirstOrDefault(value => value.Id == id);
            var data = target == null ? null : ZDOMan.instance.GetZDO(target.Id);
            // Replies about a creature count only from its current owner, and only if the server
            // sent that peer a Prepare.
            if (data == null || data.GetOwner() != sender || !held.Recipients.Contains(sender)) return;
            if (operation == Request.Prepared)
            {
                // A bat must report a non-zero expiry no later than now plus its prefab timeout
                // plus 2 seconds; any other creature must report 0.
                var expiry = packet.ReadLong();
                var bat = SummonedBats.SummonerId(data) != 0;
                var lifetime = bat ? ZNetScene.instance.GetPrefab(data.GetPrefab()).GetComponent<TimedDestruction>().m_timeout : 0f;
                if (expiry < 0 || (bat ? expiry == 0 || expiry > ZNet.instance.GetTime().AddSeconds(Mathf.Max(0f, lifetime) + 2).Ticks : expiry != 0)) return;
                // An expiry more than 0.1 s earlier than the known one replaces it. Pending move
                // progress is reset and all owners are prepared again with the shorter deadline.
                if (expiry > 0 && (target.TimerExpiry == 0 || expiry < target.TimerExpiry - TimeSpan.TicksPerSecond / 10))
                {
                    target.TimerExpiry = expiry;
                    target.MoveSent = 0;
                    target.Reported = Result.Pending;
                    PrepareOwners(held, target);
                }
                target.Prepared = sender;
                return;
            }
            if (operation == Request.Rejected) { target.Result = Result.Gone; return; }
            // Moved is accepted only after arrival and only from the peer the Move went to. A
            // Moved outcome only sets Reported; Tick confirms it against the ZDO stamp. Gone ends
            // the target at once.
            if (operation == Request.Moved)
            {
                var outcome = (Result)packet.ReadByte();
                var center = packet.ReadVector3();
                var radius = packet.ReadSingle();
                if (!Finite(center) || float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0) return;
                if (held.Arrived && target.MoveSent == sender && (outcome == Result.Moved || outcome == Result.Gone))
                {
                    target.Reported = outcome;
                    if (outcome == Result.Gone) target.Result = outcome;
                    target.Center = center;
                    target.Radius = radius;
                }
                return;
            }
            // The owner could not place the creature, so ownership goes to the traveler, whose
            // area is loaded. HandedOver lets the ownership check allow it, and clearing MoveSent
            // lets a new Move go out after the new owner prepares.
            if (operation == Request.NeedGeometry && held.Arrived && target.MoveSent == sender)
            {
                data.SetOwner(held.Peer);
                ZDOMan.instance.ForceSendZDO(target.Id);
                target.HandedOver = true;
                target.MoveSent = 0;
            }
        }
        catch (Exception error) when (error is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException) { }
    }

    /// <summary>
    /// Field order must match the reads in ReceiveDelivery after the operation byte. Move packets
    /// also carry the exit door and the arrival pose.
    /// </summary>
    private static void WriteHeld(ZPackage packet, Trip trip, Target target, bool moving = false)
    {
        packet.Write(trip.Token); packet.Write(trip.Request); packet.Write(trip.Actor); packet.Write(trip.Player); packet.Write(trip.Name);
        packet.Write(trip.Lease); packet.Write(target.TimerExpiry); packet.Write(target.Id);
        if (moving) { packet.Write(trip.Route.Proxy); packet.Write(trip.Route.Target); packet.Write(trip.Route.To); packet.Write(trip.Route.Rotation); }
    }

    /// <summary>
    /// Prepare goes to this peer and to every connected peer, not just the owner, so whoever gets
    /// ownership later already holds the creature. Only ready peers are added as accepted repliers.
    /// Every connection is kept so End reaches it.
    /// </summary>
    private static void PrepareOwners(Trip trip, Target target)
    {
        var packet = Packet(Delivery.Prepare);
        WriteHeld(packet, trip, target);
        trip.Recipients.Add(ZDOMan.GetSessionID());
        Send(ZDOMan.GetSessionID(), packet);
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.m_rpc.IsConnected()) continue;
            var held = Packet(Delivery.Prepare); WriteHeld(held, trip, target);
            peer.m_rpc.Invoke(DeliveryRpc, held);
            trip.Connections.Add(peer.m_rpc);
            if (peer.IsReady()) trip.Recipients.Add(peer.m_uid);
        }
    }

    private static void ReceiveDelivery(ZPackage packet)
    {
        if (packet.Size() > 65536 || ZNet.instance == null) return;
        try
        {
            var operation = (Delivery)packet.ReadByte();
            var token = packet.ReadLong();
            // Enter only applies to the local trip it was sent for, while the same player object
            // is in control. If the door is gone or the player has walked out of reach, the trip
            // is cancelled. Otherwise the door use is replayed under the token so the teleport can
            // be matched.
            if (operation == Delivery.Enter)
            {
                var enterRequest = packet.ReadLong();
                if (local == null || local.Request != enterRequest || !Player.m_localPlayer || Player.m_localPlayer.GetZDOID() != local.Actor) return;
                local.Token = token; local.Entered = true;
                if (!local.Door || Vector3.Distance(Player.m_localPlayer.transform.position, local.Route.From) > local.Route.Reach) { CancelLocal(); return; }
                replaying = true;
                try { if (!InContext(token, () => local.Door.Interact(Player.m_localPlayer, false, false))) CancelLocal(); }
                finally { replaying = false; }
                return;
            }
            // End carries a park flag and the ids of moved creatures, each 12 bytes, which bounds
            // the count. Held creatures of the token that were not moved are parked when asked. A
            // local trip that ended keeps only its moved creatures and at least 5 more seconds to
            // watch them settle.
            if (operation == Delivery.End)
            {
                var park = packet.ReadBool();
                var count = packet.ReadInt();
                if (count < 0 || count > packet.Size() / 12) return;
                var moved = new HashSet<ZDOID>();
                for (var i = 0; i < count; i++) moved.Add(packet.ReadZDOID());
                if (Closed.Add(token)) Closing.Enqueue((token, Time.realtimeSinceStartup + Lifetime));
                foreach (var held in HeldCreatures.Values.Where(value => value.Token == token).ToArray())
                {
                    if (park && !held.Done && !moved.Contains(held.Id)) Park(held);
                    HeldCreatures.Remove(held.Id);
                }
                if (local != null && local.Token == token) { local.Ended = true; local.Selected.IntersectWith(moved); local.Expires = Mathf.Max(local.Expires, Time.realtimeSinceStartup + 5); }
                return;
            }
            var request = packet.ReadLong();
            var playerCreature = packet.ReadZDOID();
            var player = packet.ReadLong();
            var name = packet.ReadString();
            var lease = packet.ReadLong();
            var expiry = packet.ReadLong();
            var creature = packet.ReadZDOID();
            // Deliveries for a closed token, or with a lease already past, are ignored. The lease
            // is only checked while a scene exists.
            if (lease <= 0 || Closed.Contains(token) || (ZNetScene.instance != null && lease <= ZNet.instance.GetTime().Ticks)) return;
            // Prepare hands the token to the matching local trip. For a creature already held
            // under the same token, the packet counts as a fresh prepare: progress is reset and
            // the earlier expiry is kept.
            if (operation == Delivery.Prepare)
            {
                if (local != null && local.Request == request && local.Actor == playerCreature) local.Token = token;
                if (!HeldCreatures.TryGetValue(creature, out var previous) || previous.Token != token)
                    HeldCreatures[creature] = new Held { Token = token, Actor = playerCreature, Player = player, Name = name, Lease = lease, Id = creature, TimerExpiry = expiry };
                else
                {
                    previous.Prepared = previous.Move = previous.Done = previous.NeedsGeometry = false;
                    previous.Occupied.Clear();
                    if (expiry > 0 && (previous.TimerExpiry == 0 || expiry < previous.TimerExpiry)) previous.TimerExpiry = expiry;
                }
            }
            else if (operation == Delivery.Move && HeldCreatures.TryGetValue(creature, out var held) && held.Token == token && held.Actor == playerCreature)
            {
                var route = new Route { Proxy = packet.ReadZDOID(), Target = packet.ReadInt(), To = packet.ReadVector3(), Rotation = packet.ReadQuaternion() };
                if (!Finite(route.To)) return;
                var room = packet.ReadInt();
                if (room < 0 || room > packet.Size() / 16) return;
                held.Occupied.Clear();
                for (var i = 0; i < room; i++) held.Occupied.Add((packet.ReadVector3(), packet.ReadSingle()));
                held.Route = route; held.Move = true; held.Done = false;
            }
        }
        catch (Exception error) when (error is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException) { }
    }

    /// <summary>
    /// Completion strings join the server's session id and the trip token, such as "42:3" for
    /// session 42 and token 3. Tokens restart at 1 each server session, so the session id keeps
    /// stamps from different sessions apart. All three overloads produce the same string on server
    /// and clients.
    /// </summary>
    private static string Completion(Held held) => (ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0).ToString() + ":" + held.Token;
    private static string Completion(Trip trip) => ZDOMan.GetSessionID().ToString() + ":" + trip.Token;
    private static string Completion(LocalTrip trip) => (ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0).ToString() + ":" + trip.Token;
    /// <summary>
    /// A trip is through once its teleport started under a token and every selected creature is
    /// missing, dead, or stamped with that trip's completion.
    /// </summary>
    private static bool Through(LocalTrip trip) => trip.Started && trip.Token != 0 && trip.Selected.All(id =>
    {
        var data = ZDOMan.instance.GetZDO(id);
        return data == null || !Alive(data) || data.GetString(MovedKey) == Completion(trip);
    });

    /// <summary>
    /// Reply layout: operation, token and creature id, followed by the expiry for Prepared, or the
    /// outcome, center and radius for Moved.
    /// </summary>
    private static void Reply(Request operation, Held held, Result result = Result.Pending, Vector3 center = default, float radius = 0)
    {
        var packet = Packet(operation);
        packet.Write(held.Token);
        packet.Write(held.Id);
        if (operation == Request.Prepared) packet.Write(held.TimerExpiry);
        if (operation == Request.Moved) { packet.Write((byte)result); packet.Write(center); packet.Write(radius); }
        SendRequest(packet);
    }

    /// <summary>
    /// The creature must still belong to the player, and if its AI follows any player, that player
    /// must be the held one.
    /// </summary>
    private static bool Following(Character creature, Held held)
    {
        if (!creature || !Belongs(GameFields.CharacterView(creature).GetZDO(), held.Player, held.Name)) return false;
        var target = creature.GetComponent<MonsterAI>()?.GetFollowTarget();
        var player = target ? target.GetComponent<Player>() : null;
        return !player || player.GetPlayerID() == held.Player;
    }

    /// <summary>
    /// Only the owner parks, and only a living follower that still belongs to the player. Clearing
    /// the follow target and name and setting a patrol point makes it stay where it is.
    /// </summary>
    private static void Park(Held held)
    {
        var creature = ZNetScene.instance?.FindInstance(held.Id)?.GetComponent<Character>();
        if (!creature || !creature.IsOwner() || creature.IsDead() || !Travels(GameFields.CharacterView(creature).GetZDO()) ||
            !Belongs(GameFields.CharacterView(creature).GetZDO(), held.Player, held.Name)) return;
        var ai = creature.GetComponent<MonsterAI>();
        ai.SetFollowTarget(null);
        SetPatrol(ai);
        GameFields.CharacterView(creature).GetZDO().Set(ZDOVars.s_follow, "");
    }

    /// <summary>
    /// Flood-fills a 1-unit grid around start in rings and yields every ring's floor points nearest
    /// first. A cell is added once, only if it lies within DoorRange of arrival horizontally and
    /// can be walked to from the cell that found it. Floor heights therefore follow connected
    /// ground. Each point's heading is the step that reached it; start uses the given heading.
    /// </summary>
    private static IEnumerable<(Vector3 Floor, Vector3 Heading)> WalkableFloor(Vector3 start, Vector3 heading, Vector3 arrival)
    {
        var reached = new HashSet<Vector2Int> { Vector2Int.zero };
        var layer = new List<(Vector2Int Grid, Vector3 Floor, Vector3 Heading)> { (Vector2Int.zero, start, heading) };
        while (layer.Count > 0)
        {
            foreach (var value in layer.OrderBy(value => Utils.DistanceXZ(value.Floor, start))) yield return (value.Floor, value.Heading);
            var next = new List<(Vector2Int, Vector3, Vector3)>();
            foreach (var current in layer)
            for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
            {
                var grid = current.Grid + new Vector2Int(dx, dz);
                var sample = start + new Vector3(grid.x, 0, grid.y) * Step;
                if (!reached.Contains(grid) && Utils.DistanceXZ(sample, arrival) <= DoorRange && WalkTo(current.Floor, sample, out var floor))
                {
                    reached.Add(grid);
                    next.Add((grid, floor, new Vector3(dx, 0, dz)));
                }
            }
            layer = next;
        }
    }

    /// <summary>
    /// Skips turns under one degree. Setting the rigidbody as well as the transform, then syncing,
    /// lets the physics checks that follow see the new facing.
    /// </summary>
    private static void Face(Character creature, Quaternion rotation)
    {
        if (Quaternion.Angle(creature.transform.rotation, rotation) < 1f) return;
        creature.transform.rotation = creature.GetComponent<Rigidbody>().rotation = rotation;
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Casts down from 1.2 above from's height over 2.7 units, so floor is found between 1.2 above
    /// and 1.5 below: from at y 10 finds floor in 8.5 to 11.2. The hit must face at least half
    /// upward and lie no more than 0.5 below water level. The path must be free at 0.9 and 1.6
    /// height, with room for a 0.25 radius capsule from 0.5 to 1.5 above the floor.
    /// </summary>
    private static bool WalkTo(Vector3 from, Vector3 to, out Vector3 floor)
    {
        floor = to;
        if (!Physics.Raycast(new Vector3(to.x, from.y + 1.2f, to.z), Vector3.down, out var hit, 2.7f, FloorMask,
            QueryTriggerInteraction.Ignore) || hit.normal.y < .5f || hit.point.y < ZoneSystem.instance.m_waterLevel - .5f) return false;
        floor = hit.point;
        return !Physics.Linecast(from + Vector3.up * .9f, floor + Vector3.up * .9f, SolidMask, QueryTriggerInteraction.Ignore) &&
               !Physics.Linecast(from + Vector3.up * 1.6f, floor + Vector3.up * 1.6f, SolidMask, QueryTriggerInteraction.Ignore) &&
               !Physics.CheckCapsule(floor + Vector3.up * .5f, floor + Vector3.up * 1.5f, .25f, SolidMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Finds a spot for the creature near the player's position. Candidates come from the flood
    /// fill, starting two units outward from the exit door when that is walkable. A spot is skipped
    /// if the creature's colliders would overlap the exit door's triggers. The first spot clear of
    /// the triggers is kept as a fallback. A spot is taken only if it is also clear and away from
    /// earlier placed creatures and living characters, at least 0.75 apart. It fails only without
    /// floor or an exit door.
    /// </summary>
    private static bool Landing(Character creature, Held held, Vector3 center, out Vector3 position)
    {
        position = Vector3.zero;
        if (!ZoneSystem.instance.FindFloor(center, out var floor)) return false;
        var proxy = ZNetScene.instance.FindInstance(held.Route.Proxy);
        var doors = proxy ? proxy.GetComponentsInChildren<Teleport>(true) : [];
        if (held.Route.Target >= doors.Length) return false;
        var exits = doors[held.Route.Target].GetComponentsInChildren<Collider>(true).Where(value => value.enabled && value.isTrigger).ToArray();
        // Bats are placed a full unit above the floor, other creatures only 0.05.
        var air = SummonedBats.IsBat(creature) ? 1f : .05f;
        var shape = creature.GetComponent<Rigidbody>();
        Physics.SyncTransforms();
        var anchor = new Vector3(center.x, floor, center.z);
        var outward = held.Route.Rotation * Vector3.forward; outward.y = 0;
        if (WalkTo(anchor, center + outward * 2f, out var exit)) anchor = exit;
        Vector3? fallback = null;
        var fallbackRotation = creature.transform.rotation;
        foreach (var (grid, heading) in WalkableFloor(anchor, outward, center))
        {
            if (heading.sqrMagnitude > .01f) Face(creature, Quaternion.LookRotation(heading));
            if (!CreaturePlacement.Floor(creature, grid, grid.y, air, out var value, .25f)) continue;
            var size = CreatureClearance.Measure(creature);
            var shift = value - creature.transform.position;
            if (exits.Any(trigger => CreatureClearance.Colliders(creature).Any(collider => CreatureClearance.Obstructs(collider, shape) &&
                Physics.ComputePenetration(collider, collider.transform.position + shift, collider.transform.rotation, trigger, trigger.transform.position, trigger.transform.rotation,
                    out _, out var distance) && distance > 0))) continue;
            if (fallback == null)
            {
                fallback = value;
                fallbackRotation = creature.transform.rotation;
            }
            if (CreaturePlacement.Clear(creature, value, out var _) &&
                !held.Occupied.Any(other => Utils.DistanceXZ(other.Center, size.Bounds.center + shift) < Mathf.Max(.75f, other.Radius + size.Radius)) &&
                !Character.GetAllCharacters().Any(other => other && other != creature && !other.IsDead() && Vector3.Distance(other.GetCenterPoint(), size.Bounds.center + shift) <
                    Mathf.Max(.75f, CreatureClearance.Measure(other).HalfWidth + size.HalfWidth)))
            { position = value; return true; }
        }
        // The search turned the creature while testing headings, so the rotation that went with
        // the fallback is restored.
        Face(creature, fallbackRotation);
        // With no spot found, the creature goes to the fallback, or else above the anchor, offset
        // by its measured bottom.
        position = fallback ?? anchor + Vector3.up * (air - CreatureClearance.Measure(creature).Bottom);
        return true;
    }

    /// <summary>
    /// Must run regularly. In order, it drops expired closed tokens, watches the local trip, runs
    /// the server trips every 0.1 s, and moves creatures this peer owns.
    /// </summary>
    internal static void Tick()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
        while (Closing.Count > 0 && Closing.Peek().Remove <= Time.realtimeSinceStartup) Closed.Remove(Closing.Dequeue().Token);
        if (local != null)
        {
            var player = Player.m_localPlayer;
            if (Time.realtimeSinceStartup > local.Expires && player && !player.IsDead() && !local.Started)
                player.Message(MessageHud.MessageType.Center, "Could not enter the dungeon. Try again.", 0, null);
            // The local trip is cancelled if the player is gone, dead or replaced, its time runs
            // out, the player leaves the door's reach before Enter, or a client loses its server.
            if (!player || player.IsDead() || player.GetZDOID() != local.Actor || Time.realtimeSinceStartup > local.Expires ||
                (!local.Entered && Vector3.Distance(player.transform.position, local.Route.From) > local.Route.Reach) ||
                (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() == null)) CancelLocal();
            else if (local.Ended)
            {
                var completed = Completion(local);
                if (local.Selected.All(id =>
                {
                    var data = ZDOMan.instance.GetZDO(id);
                    var creature = ZNetScene.instance.FindInstance(id)?.GetComponent<Character>();
                    return data != null && data.GetString(MovedKey) == completed && creature &&
                        Vector3.Distance(creature.transform.position, data.GetPosition()) < 1;
                })) local = null;
            }
            else if (local.Started && !player.IsTeleporting() && !local.Reported)
            {
                if (Vector3.Distance(player.transform.position, local.Route.To) > ArrivalRange) CancelLocal();
                else if (ZNetScene.instance.IsAreaReady(local.Route.To) && ZoneSystem.instance.FindFloor(local.Route.To, out _))
                {
                    local.Reported = true;
                    var report = Packet(Request.Arrived);
                    report.Write(local.Token);
                    SendRequest(report);
                }
            }
        }
        if (ZNet.instance.IsServer() && Time.realtimeSinceStartup >= nextServerTick)
        {
            nextServerTick = Time.realtimeSinceStartup + .1f;
            foreach (var trip in Trips.Values.ToArray())
            {
                var actorData = ZDOMan.instance.GetZDO(trip.Actor);
                var owner = trip.Peer == ZDOMan.GetSessionID() ? null : ZNet.instance.GetPeer(trip.Peer);
                // A trip whose player died, changed owner or left, or whose time ran out, ends and
                // parks unmoved creatures only if the player had already arrived.
                if (!Alive(actorData) || actorData.GetOwner() != trip.Peer || (owner != null && (!owner.IsReady() || owner.m_characterID != trip.Actor)) ||
                    (owner == null && trip.Peer != ZDOMan.GetSessionID()) || Time.realtimeSinceStartup > trip.Expires) { End(trip, trip.Arrived); continue; }
                if (!trip.Entered && Vector3.Distance(actorData.GetPosition(), trip.Route.From) > trip.Route.Reach) { End(trip, false); continue; }
                // Arrival needs both the player's report and the player's ZDO position within
                // ArrivalRange of the destination.
                if (trip.ArrivalReported && Vector3.Distance(actorData.GetPosition(), trip.Route.To) <= ArrivalRange) trip.Arrived = true;
                foreach (var target in trip.Targets.Where(value => value.Result == Result.Pending))
                {
                    var data = ZDOMan.instance.GetZDO(target.Id);
                    // A creature ZDO the server has not received yet gets two seconds' grace.
                    // After that, a missing ZDO counts as gone.
                    if (data == null && Time.realtimeSinceStartup - trip.Created < 2) continue;
                    // Waits until the server holds at least the revision the player saw when
                    // sending Begin.
                    if (data != null && data.DataRevision < target.MinimumRevision) continue;
                    if (!Alive(data)) { target.Result = Result.Gone; continue; }
                    if (target.TimerExpiry > 0 && target.TimerExpiry <= ZNet.instance.GetTime().Ticks) { target.Result = Result.Gone; continue; }
                    var moved = data.GetString(MovedKey);
                    // A target is moved only when its ZDO carries this trip's stamp and its owner
                    // has reported Moved.
                    var complete = trip.Arrived && moved == Completion(trip);
                    if (complete && target.Reported == Result.Moved) { target.Result = Result.Moved; continue; }
                    // Until moved, a creature must still belong to the player. Before Enter it
                    // must also be on the player's side and ownable by the player, or it drops
                    // out.
                    if (!complete && (!Belongs(data, trip.Player, trip.Name) || !trip.Entered && (!SameSide(data.GetPosition(), trip.Route) || !CreatureOwnership.CanOwn(data, trip.Peer)))) { target.Result = Result.Gone; continue; }
                    var responsible = data.GetOwner();
                    var responsiblePeer = responsible == ZDOMan.GetSessionID() ? null : ZNet.instance.GetPeer(responsible);
                    // A creature without a ready owner is given to the traveler. After arrival it
                    // is marked HandedOver so the ownership check allows it.
                    if (responsible == 0 || (responsible != ZDOMan.GetSessionID() && (responsiblePeer == null || !responsiblePeer.IsReady())))
                    {
                        data.SetOwner(trip.Peer);
                        ZDOMan.instance.ForceSendZDO(target.Id);
                        responsible = trip.Peer;
                        target.HandedOver = trip.Arrived;
                    }
                    // A new owner, or any ownership change seen through OwnerRevision, requires a
                    // fresh Prepare and resets all progress for that creature.
                    if (target.PrepareSent != responsible || target.PrepareRevision != data.OwnerRevision)
                    {
                        target.PrepareSent = responsible; target.PrepareRevision = data.OwnerRevision;
                        target.Prepared = target.MoveSent = 0; target.Reported = Result.Pending;
                        trip.Recipients.Add(responsible);
                        PrepareOwners(trip, target);
                    }
                }
                // Enter is sent once every creature is either resolved or prepared, so no owner is
                // still unaware when the player leaves.
                if (!trip.Entered && trip.Targets.All(target => target.Result != Result.Pending || target.Prepared != 0))
                {
                    trip.Entered = true;
                    var packet = Packet(Delivery.Enter); packet.Write(trip.Token); packet.Write(trip.Request); Send(trip.Peer, packet);
                }
                // Only the first pending target is moved at a time, so each Move carries the
                // places of every creature placed before it. MoveSent stops a repeat until a
                // different peer prepares.
                var movePending = trip.Arrived ? trip.Targets.FirstOrDefault(value => value.Result == Result.Pending) : null;
                if (movePending != null && movePending.Prepared != 0 && movePending.MoveSent != movePending.Prepared)
                {
                    movePending.MoveSent = movePending.Prepared;
                    var packet = Packet(Delivery.Move); WriteHeld(packet, trip, movePending, true);
                    var room = trip.Targets.Where(value => value.Result == Result.Moved).ToArray(); packet.Write(room.Length);
                    foreach (var value in room) { packet.Write(value.Center); packet.Write(value.Radius); }
                    Send(movePending.MoveSent, packet);
                }
                // Once every creature is resolved after arrival, the trip ends and any creature
                // not moved is parked.
                if (trip.Arrived && trip.Targets.All(target => target.Result != Result.Pending)) End(trip, true);
            }
        }
        foreach (var held in HeldCreatures.Values.ToArray())
        {
            var data = ZDOMan.instance.GetZDO(held.Id);
            // Held creatures are dropped when their lease runs out, when they die, or when a
            // client loses its server.
            if (held.Lease <= ZNet.instance.GetTime().Ticks || (data != null && !Alive(data)) ||
                (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() == null)) { HeldCreatures.Remove(held.Id); continue; }
            if (data == null) continue;
            var creature = ZNetScene.instance.FindInstance(held.Id)?.GetComponent<Character>();
            var timer = creature && SummonedBats.IsBat(creature) ? creature.GetComponent<TimedDestruction>() : null;
            // Every peer applies the shared bat expiry to its own instance, whether or not it owns
            // the creature.
            if (timer && held.TimerExpiry > 0) ApplyBatTimer(timer, held.TimerExpiry);
            if (data.GetOwner() != ZDOMan.GetSessionID()) continue;
            if (SummonedBats.SummonerId(data) != 0)
            {
                // The first time, the bat's expiry is taken from its recorded local deadline, then
                // written to its ZDO. A bat that has already expired is rejected once.
                if (!timer || !BatTimers.TryGetValue(timer, out var local)) continue;
                if (held.TimerExpiry == 0) held.TimerExpiry = ZNet.instance.GetTime().AddSeconds(Mathf.Max(0f, local.Deadline - Time.time)).Ticks;
                data.Set(BatExpiryKey, held.TimerExpiry);
                if (held.TimerExpiry <= ZNet.instance.GetTime().Ticks)
                {
                    if (!held.Done) Reply(Request.Rejected, held);
                    held.Done = true;
                    continue;
                }
            }
            // The stamp may already exist if an earlier owner moved the creature for this trip.
            var moved = data.GetString(MovedKey) == Completion(held);
            if (!held.Prepared)
            {
                // On first preparation, a creature not yet moved that no longer follows the player
                // is rejected instead of prepared.
                if (!moved && creature && !Following(creature, held)) { held.Done = held.Prepared = true; Reply(Request.Rejected, held); continue; }
                held.Prepared = true;
                Reply(Request.Prepared, held);
            }
            if (!held.Move || held.Done) continue;
            var actorData = ZDOMan.instance.GetZDO(held.Actor);
            // Waits until the player's ZDO is within simulation distance of the destination, which
            // shows the player has arrived.
            if (!Alive(actorData) || Vector3.Distance(actorData.GetPosition(), held.Route.To) >
                SimulationPresets.Radius(ZNet.instance.GetSyncedSimulationDistance())) continue;
            // With the area around the player not loaded here, the server is asked once to hand
            // the creature to the traveler.
            if (!ZNetScene.instance.IsAreaReady(actorData.GetPosition()))
            {
                if (!held.NeedsGeometry) { held.NeedsGeometry = true; Reply(Request.NeedGeometry, held); }
                continue;
            }
            var player = ZNetScene.instance.FindInstance(held.Actor)?.GetComponent<Player>();
            // Moves only once the player's instance exists and matches its ZDO position within one
            // unit and the creature has finished spawning.
            if (!creature || !player || FreshCreatureSpawns.Waiting(creature) ||
                Vector3.Distance(player.transform.position, actorData.GetPosition()) > 1f) continue;
            // Already moved: reports its space, shifting the measured center from the instance's
            // position to the ZDO's position.
            if (moved)
            {
                held.Done = true;
                var occupied = CreatureClearance.Measure(creature);
                Reply(Request.Moved, held, Result.Moved, occupied.Bounds.center + data.GetPosition() - creature.transform.position, occupied.Radius);
                continue;
            }
            if (!Following(creature, held)) { held.Done = true; Reply(Request.Moved, held, Result.Gone); continue; }
            // Without floor or the exit door, placement is handed to the traveler, once.
            if (!Landing(creature, held, actorData.GetPosition(), out var position))
            {
                if (!held.NeedsGeometry) { held.NeedsGeometry = true; Reply(Request.NeedGeometry, held); }
                continue;
            }
            CreaturePlacement.Move(creature, position);
            var ai = creature.GetComponent<MonsterAI>();
            // The old path and pathfinding time are cleared so the AI plans again at once from the
            // new spot instead of walking back.
            Path(ai).Clear();
            GameFields.LastFindPathTime(ai) = float.NegativeInfinity;
            ResetPatrol(ai);
            GameFields.TargetCreature(ai) = null;
            if (SummonedBats.IsBat(creature)) SummonedBats.ResetAfterDungeon(creature, player);
            else SummonedFollowers.ResetAfterDungeon(creature, player);
            // Stamps the move, opens the five-second settling window and pushes the ZDO out so the
            // server and the traveler see it soon.
            data.Set(MovedKey, Completion(held));
            data.Set(SettlingKey, ZNet.instance.GetTime().AddSeconds(5).Ticks);
            ZDOMan.instance.ForceSendZDO(held.Id);
            held.Done = true;
            var measured = CreatureClearance.Measure(creature);
            Reply(Request.Moved, held, Result.Moved, measured.Bounds.center, measured.Radius);
        }
    }

    /// <summary>
    /// Returning false skips the game's summon update. A staff follower held under a live lease is
    /// always skipped. During the settling window after a move, the creature this peer owns is
    /// skipped too, unless its player has no owned ZDO, is not its recorded owner, or is farther
    /// than the unsummon distance by ZDO position.
    /// </summary>
    private static bool KeepSelectedSummon(Tameable __instance, ZNetView ___m_nview)
    {
        var data = ___m_nview?.GetZDO();
        if (data == null || !StaffFollower(data)) return true;
        if (HeldCreatures.TryGetValue(data.m_uid, out var held) && held.Lease > ZNet.instance.GetTime().Ticks && Belongs(data, held.Player, held.Name)) return false;
        if (!data.IsOwner() || data.GetLong(SettlingKey) <= ZNet.instance.GetTime().Ticks || __instance.m_unsummonDistance <= 0) return true;
        var follow = __instance.GetComponent<MonsterAI>()?.GetFollowTarget();
        var player = follow ? follow.GetComponent<Player>() : null;
        var playerData = player ? GameFields.CharacterView(player)?.GetZDO() : null;
        return playerData == null || !playerData.HasOwner() || !SummonOwnership.Recorded(data, player.GetPlayerID(), SummonOwnership.StaffFor(data)) ||
            Vector3.Distance(playerData.GetPosition(), __instance.transform.position) > __instance.m_unsummonDistance;
    }

    /// <summary>
    /// Adds the ZDOs of held creatures, the exit door proxies of creatures being moved, the local
    /// trip's creatures and its door proxy to the near list, so they stay loaded while a trip
    /// depends on them.
    /// </summary>
    private static void KeepReplicas(List<ZDO> currentNearObjects)
    {
        var ids = HeldCreatures.Values.Where(value => value.Prepared || value.Move).Select(value => value.Id)
            .Concat(HeldCreatures.Values.Where(value => value.Move && value.Route != null).Select(value => value.Route.Proxy))
            .Concat(local?.Selected ?? Enumerable.Empty<ZDOID>());
        if (local != null) ids = ids.Concat([local.Route.Proxy]);
        foreach (var id in ids.Distinct())
        {
            var data = ZDOMan.instance.GetZDO(id);
            if (data != null && !currentNearObjects.Contains(data)) currentNearObjects.Add(data);
        }
    }

    /// <summary>
    /// Only turns a refusal into permission. The server allows the handover of a pending target
    /// marked HandedOver to its arrived traveler. A client allows itself to take a creature it
    /// holds for a pending move within the lease.
    /// </summary>
    private static void KeepTransferOwner(ZDO creature, long owner, ref bool __result)
    {
        if (__result) return;
        if (ZNet.instance.IsServer()) __result = HandingOver(creature, owner);
        else __result = owner == ZDOMan.GetSessionID() && HeldCreatures.TryGetValue(creature.m_uid, out var held) && held.Move && !held.Done && held.Lease > ZNet.instance.GetTime().Ticks;
    }

    private static bool HandingOver(ZDO creature, long owner) => Trips.Values.Any(trip => trip.Arrived && trip.Peer == owner && Time.realtimeSinceStartup <= trip.Expires &&
        trip.Targets.Any(target => target.Id == creature.m_uid && target.HandedOver && target.Result == Result.Pending));

    /// <summary>
    /// Removing first makes End run once per trip. The local copy is read separately from the
    /// packet sent to every connection the trip reached.
    /// </summary>
    private static void End(Trip trip, bool park)
    {
        if (!Trips.Remove(trip.Token)) return;
        var packet = Packet(Delivery.End); packet.Write(trip.Token); packet.Write(park);
        var moved = trip.Targets.Where(value => value.Result == Result.Moved).ToArray(); packet.Write(moved.Length);
        foreach (var value in moved) packet.Write(value.Id);
        Send(ZDOMan.GetSessionID(), new ZPackage(packet.GetArray()));
        foreach (var rpc in trip.Connections) if (rpc.IsConnected()) rpc.Invoke(DeliveryRpc, packet);
    }

    /// <summary>
    /// Clears the local trip before sending, so a repeat call does nothing. The request number lets
    /// the server find the trip when the token is still 0.
    /// </summary>
    private static void CancelLocal()
    {
        if (local == null) return;
        var token = local.Token;
        var request = local.Request;
        local = null;
        if (ZNet.instance != null)
        {
            var packet = Packet(Request.Cancel);
            packet.Write(token);
            packet.Write(request);
            SendRequest(packet);
        }
    }

    /// <summary>
    /// A client that loses its server drops all state. The server ends a leaving peer's trips
    /// without parking and forgets its request counter.
    /// </summary>
    private static void Disconnecting(ZNetPeer peer)
    {
        if (!ZNet.instance.IsServer())
        {
            if (peer.m_server) Clear();
            return;
        }
        foreach (var trip in Trips.Values.Where(value => value.Peer == peer.m_uid).ToArray()) End(trip, false);
        LastRequests.Remove(peer.m_uid);
    }

    private static void Clear()
    {
        Trips.Clear(); LastRequests.Clear(); HeldCreatures.Clear(); Closed.Clear(); Closing.Clear();
        local = null; context = 0; replaying = false; nextServerTick = 0; requestSequence = tokenSequence = 0;
    }

    /// <summary>
    /// PrepareSent, Prepared and MoveSent hold session ids: the owner last sent Prepare, the peer
    /// that confirmed it, and the peer sent the Move, with 0 meaning none. Result is final;
    /// Reported is the owner's claim awaiting confirmation.
    /// </summary>
    private sealed class Target
    {
        internal ZDOID Id;
        internal long PrepareSent, Prepared, MoveSent, TimerExpiry;
        internal ushort PrepareRevision;
        internal uint MinimumRevision;
        internal Result Result, Reported;
        internal bool HandedOver;
        internal Vector3 Center;
        internal float Radius;
    }

    /// <summary>
    /// Server record of one trip. Recipients are peers whose replies count; Connections are the
    /// links that receive End.
    /// </summary>
    private sealed class Trip
    {
        internal long Token, Request, Player, Peer, Lease;
        internal ZDOID Actor;
        internal string Name;
        internal Route Route;
        internal float Created, Expires;
        internal bool Entered, ArrivalReported, Arrived;
        internal readonly List<Target> Targets = new();
        internal readonly HashSet<long> Recipients = new();
        internal readonly HashSet<ZRpc> Connections = new();
    }

    /// <summary>
    /// The local player's side of a trip: Entered after Enter, Started when the teleport begins,
    /// Reported once arrival was sent, Ended after End.
    /// </summary>
    private sealed class LocalTrip
    {
        internal long Request, Token;
        internal ZDOID Actor;
        internal Teleport Door;
        internal Route Route;
        internal float Expires;
        internal bool Entered, Started, Reported, Ended;
        internal readonly HashSet<ZDOID> Selected = new();
    }

    /// <summary>
    /// Owner-side state for one creature. Occupied holds the places of creatures already moved on
    /// this trip.
    /// </summary>
    private sealed class Held
    {
        internal long Token, Player, Lease, TimerExpiry;
        internal ZDOID Actor, Id;
        internal string Name;
        internal Route Route;
        internal bool Prepared, Move, Done, NeedsGeometry;
        internal readonly List<(Vector3 Center, float Radius)> Occupied = new();
    }

    /// <summary>
    /// Time.time at which the bat's recorded timer fires.
    /// </summary>
    private sealed class Timer { internal float Deadline; }
    /// <summary>
    /// Door indexes are positions among the location's Teleport components. From and To are the
    /// world points at each door, Rotation the exit door's facing, and Reach the distance allowed
    /// from From.
    /// </summary>
    private sealed class Route { internal ZDOID Proxy; internal int Door, Target; internal Vector3 From, To; internal Quaternion Rotation; internal Vector2s Zone; internal float Reach; }
}
