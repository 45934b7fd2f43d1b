using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using BinaryReader = System.IO.BinaryReader;
using Random = UnityEngine.Random;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// All state is static and touched only from Tick, the sweep coroutine and Harmony hooks, so
    /// one rebuild runs at a time, guarded by the operation field.
    /// </summary>
    internal static class DungeonInteriors
    {
        /// <summary>
        /// ZDO key on an entrance proxy holding the Unix seconds of its last reset; a zero value
        /// under its hash marks a proxy that was never stamped.
        /// </summary>
        internal const string ResetKey = "epicloot_progression_interior_reset";
        /// <summary>
        /// World y that splits interiors from the surface: a position strictly above it counts as
        /// inside a dungeon, and one at or below it counts as on the surface.
        /// </summary>
        internal const float InteriorHeight = 3000f;
        /// <summary>
        /// Private zone-to-location dictionary of ZoneSystem, read directly; each zone holds at
        /// most one location instance.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, ZoneSystem.LocationInstance>> Locations = AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector2s, ZoneSystem.LocationInstance>>("m_locationInstances");
        /// <summary>
        /// Zones missing from this private set are skipped everywhere, so locations whose zone was
        /// never generated are never tracked or reset.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones = AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
        /// <summary>
        /// Bound to the private SpawnLocation method, with the ZoneSystem instance as the first
        /// argument; rebuilds call it in Ghost mode with a list that collects temporary objects.
        /// </summary>
        private static readonly Func<ZoneSystem, ZoneSystem.ZoneLocation, int, Vector3, Quaternion, ZoneSystem.SpawnMode, List<GameObject>, bool, GameObject> Spawn = AccessTools.MethodDelegate<Func<ZoneSystem, ZoneSystem.ZoneLocation, int, Vector3, Quaternion, ZoneSystem.SpawnMode, List<GameObject>, bool, GameObject>>(AccessTools.Method(typeof(ZoneSystem), "SpawnLocation"));
        /// <summary>
        /// Zones whose due reset waits for occupants; kept only so the waiting message is logged
        /// once per wait.
        /// </summary>
        private static readonly HashSet<Vector2s> occupied = new HashSet<Vector2s>();
        /// <summary>
        /// Zones that threw during tracking or a reset; they are skipped until ClearWorld runs or a
        /// later manual reset succeeds.
        /// </summary>
        private static readonly HashSet<Vector2s> failed = new HashSet<Vector2s>();
        /// <summary>
        /// Interior bounds per zone, built by LocateInterior; when a zone has none, Inside falls
        /// back to comparing zones.
        /// </summary>
        private static readonly Dictionary<Vector2s, Bounds> interiors = new Dictionary<Vector2s, Bounds>();
        /// <summary>
        /// The proxy each cached bounds entry was computed for; a different proxy uid makes
        /// LocateInterior compute it again.
        /// </summary>
        private static readonly Dictionary<Vector2s, ZDOID> interiorProxies = new Dictionary<Vector2s, ZDOID>();
        /// <summary>
        /// Last interior zone a player was matched to; it lets TrackEntry return early while the
        /// player stays inside.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector2s> playerDungeons = new Dictionary<ZDOID, Vector2s>();
        /// <summary>
        /// Cached entrance proxy per zone; Entrance re-validates it on every use.
        /// </summary>
        private static readonly Dictionary<Vector2s, ZDOID> entrances = new Dictionary<Vector2s, ZDOID>();
        /// <summary>
        /// Real time before which a player found above InteriorHeight but matched to no dungeon is
        /// not searched again.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> entryRecheck = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Shapes read from location prefabs, keyed by location hash, and kept for the whole
        /// session.
        /// </summary>
        private static readonly Dictionary<int, LocationShape> locationShapes = new Dictionary<int, LocationShape>();
        /// <summary>
        /// Shapes read from room prefabs, keyed by room hash.
        /// </summary>
        private static readonly Dictionary<int, RoomShape> roomShapes = new Dictionary<int, RoomShape>();
        /// <summary>
        /// Location prefabs with an async load in progress for Loaded; each holds a load that
        /// Loaded or ClearWorld later releases.
        /// </summary>
        private static readonly Dictionary<int, SoftReference<GameObject>> loadingLocations = new Dictionary<int, SoftReference<GameObject>>();
        /// <summary>
        /// Room prefabs with an async load in progress, handled the same way as loadingLocations.
        /// </summary>
        private static readonly Dictionary<int, SoftReference<GameObject>> loadingRooms = new Dictionary<int, SoftReference<GameObject>>();
        /// <summary>
        /// Unix time a player was first seen waiting on interior assets, so the timer starts from
        /// that moment rather than from when loading finished.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> entrySeen = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Soft references loaded ahead of a rebuild for each zone; every entry is released by
        /// ReleaseRebuild or ClearWorld.
        /// </summary>
        private static readonly Dictionary<Vector2s, List<SoftReference<GameObject>>> rebuildAssets = new Dictionary<Vector2s, List<SoftReference<GameObject>>>();
        private static readonly int RoomData = "roomData".GetStableHashCode();
        private static readonly int ResetHash = ResetKey.GetStableHashCode();
        /// <summary>
        /// Key of the owning-zone value written on every ZDO created during a rebuild, compared
        /// against OwnerKey.
        /// </summary>
        private static readonly int OwnerHash = "SLS_LOC_OWNER".GetStableHashCode();
        /// <summary>
        /// A non-zero creator value marks an object that a player built.
        /// </summary>
        private static readonly int CreatorHash = "creator".GetStableHashCode();
        /// <summary>
        /// Prefab hashes of zone-control and terrain-compiler objects, which surface rebuilds never
        /// remove.
        /// </summary>
        private static readonly int ZoneControl = "_ZoneCtrl".GetStableHashCode();
        private static readonly int TerrainCompiler = "_TerrainCompiler".GetStableHashCode();
        /// <summary>
        /// Real time until which a surface reset blocked by a player base is not checked again in
        /// the background.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> heldUntil = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Per-player throttle for surface footprint checks, using the same 0.25 s interval as
        /// interior checks.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> surfaceRecheck = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Per-sweep cache of whether a location type is a configured surface site; Sweep clears it
        /// at the start of each pass.
        /// </summary>
        private static readonly Dictionary<int, bool> surfaceTypes = new Dictionary<int, bool>();
        /// <summary>
        /// Fireplaces block a surface reset only when their piece name is in this set.
        /// </summary>
        private static readonly HashSet<string> CampfireNames = new HashSet<string> { "$piece_firepit", "$piece_hearth", "$piece_bonfire", "$piece_firepit_iron" };
        private static ManualLogSource logger;
        /// <summary>
        /// Reflected members of the reset configuration; Initialize fills them, and they stay null
        /// when the dependency is missing.
        /// </summary>
        private static MethodInfo findEntry;
        private static MethodInfo entryForDistance;
        private static MethodInfo entryIsDue;
        private static MethodInfo captureConfig;
        private static MethodInfo rateFor;
        private static FieldInfo entryEnabled;
        private static FieldInfo entryGroup;
        private static FieldInfo entrySeconds;
        /// <summary>
        /// Static Ready flag read through reflection; Tick does nothing until it is true.
        /// </summary>
        private static FieldInfo worldReady;
        /// <summary>
        /// Host behaviour that runs the sweep coroutine.
        /// </summary>
        private static MonoBehaviour runner;
        /// <summary>
        /// True while a sweep coroutine is active, so Tick never starts a second one.
        /// </summary>
        private static bool running;
        private static float nextSweep;
        /// <summary>
        /// Lookup of a zone's entrance proxy, given the zone and the location hash.
        /// </summary>
        private static Func<Vector2s, int, ZDO> findProxy;
        /// <summary>
        /// Appends the ZDOs of one zone to the list passed in; callers query a 3x3 block of zones,
        /// so the results can repeat.
        /// </summary>
        private static Action<Vector2s, List<ZDO>> findObjects;
        private static Action<ZDO> destroy;
        /// <summary>
        /// Non-null only inside Rebuild or RebuildSurface; the Harmony hooks read it to decide what
        /// to spawn and record.
        /// </summary>
        private static Operation operation;
        private const float EntryRecheck = 0.25f;
        /// <summary>
        /// Reused between sweeps; Sweep takes it, sets the field to null while in use and hands it
        /// back cleared.
        /// </summary>
        private static List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> sweepBuffer;
        /// <summary>
        /// How far ahead of a due reset the background pass begins loading its assets.
        /// </summary>
        private const long PreloadSeconds = 60;
        private static HashSet<int> baseBlockers;
        /// <summary>
        /// Seconds between background rechecks of a reset held by a player base.
        /// </summary>
        private const float HeldRecheck = 60f;
        internal static bool Enabled { get { return StarLevelSystem.Installed && Plugin.DungeonInteriorResets.Value; } }
        /// <summary>
        /// Margin passed to DungeonOccupancy.PlayerNear for surface sites.
        /// </summary>
        private const int NearMargin = 2;
        /// <summary>
        /// Bracket CreateLocationProxy: creatingProxy is set only outside a rebuild, and
        /// createdProxy captures the first ZDO created during that call.
        /// </summary>
        private static bool creatingProxy;
        private static ZDO createdProxy;
        internal static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// Stores the logger and host even when the dependency is absent, then resolves its types
        /// and members by name. It throws before any patch is installed if a checked member is
        /// missing.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log, MonoBehaviour host)
        {
            logger = log;
            runner = host;
            if (!StarLevelSystem.Installed) return;
            var starLevel = StarLevelSystem.Assembly;
            // The true argument makes GetType throw when a type is absent, so a missing type fails
            // here instead of leaving a null.
            var data = starLevel.GetType("StarLevelSystem.Data.LocationResetData", true);
            var entry = data.GetNestedType("ResolvedResetEntry", BindingFlags.Public | BindingFlags.NonPublic);
            var targets = starLevel.GetType("StarLevelSystem.modules.LocationReset.ResetTargets", true);
            worldReady = AccessTools.Field(starLevel.GetType("StarLevelSystem.modules.LocationReset.LocationResetControl", true), "Ready");
            findEntry = AccessTools.Method(data, "TryGetLocationEntry");
            entryForDistance = AccessTools.Method(entry, "ForDistance");
            entryIsDue = AccessTools.Method(entry, "IsDue");
            entryEnabled = AccessTools.Field(entry, "Enabled");
            entryGroup = AccessTools.Field(entry, "GroupName");
            entrySeconds = AccessTools.Field(entry, "ResetSeconds");
            captureConfig = AccessTools.Method(starLevel.GetType("StarLevelSystem.modules.LocationReset.LocationResetConfigSnapshot", true), "Capture");
            rateFor = AccessTools.Method(starLevel.GetType("StarLevelSystem.modules.LocationReset.ZoneRates", true), "MultiplierFor");
            findProxy = AccessTools.MethodDelegate<Func<Vector2s, int, ZDO>>(AccessTools.Method(targets, "FindLocationProxy", new[] { typeof(Vector2s), typeof(int) }));
            findObjects = AccessTools.MethodDelegate<Action<Vector2s, List<ZDO>>>(AccessTools.Method(starLevel.GetType("StarLevelSystem.modules.LocationReset.ZoneObjects", true), "FindObjects"));
            destroy = AccessTools.MethodDelegate<Action<ZDO>>(AccessTools.Method(targets, "DestroyZdo"));
            if (findEntry == null || entryForDistance == null || entryIsDue == null || entryEnabled == null || entryGroup == null || entrySeconds == null || captureConfig == null || rateFor == null || worldReady == null)
                throw new InvalidOperationException("StarLevelSystem's dungeon reset configuration changed.");
            // Replaces the single activeSelf check in SpawnLocation with SpawnInteriorView; the
            // count 1 and the message describe the one match this expects.
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "SpawnLocation"), transpiler: new HarmonyMethod(typeof(DungeonInteriors), "FilterExteriorSpawns"));
            // During a rebuild this prefix skips CreateLocationProxy, so spawning the location
            // again never adds a second entrance.
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "CreateLocationProxy"), prefix: new HarmonyMethod(typeof(DungeonInteriors), "KeepEntrance"));
            // NoteProxy and StampProxy bracket proxy creation so that RecordCreated can catch the
            // new proxy ZDO and StampProxy can timestamp it.
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "CreateLocationProxy"), prefix: new HarmonyMethod(typeof(DungeonInteriors), "NoteProxy"), postfix: new HarmonyMethod(typeof(DungeonInteriors), "StampProxy"));
            // Every new ZDO passes through RecordCreated, which tags and collects it while a
            // rebuild runs.
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "CreateNewZDO", new[] { typeof(Vector3), typeof(int) }), postfix: new HarmonyMethod(typeof(DungeonInteriors), "RecordCreated"));
            harmony.Patch(AccessTools.Method(typeof(ZNetView), "Awake"), postfix: new HarmonyMethod(typeof(DungeonInteriors), "RecordView"));
            // On shutdown every cache and held asset is dropped, so a new world starts clean.
            harmony.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"), postfix: new HarmonyMethod(typeof(DungeonInteriors), "ClearWorld"));
        }

        /// <summary>
        /// Runs only on a server after the reset system reports Ready. It tracks the host's own
        /// player and each ready peer through its character ZDO, then starts at most one sweep per
        /// second.
        /// </summary>
        internal static void Tick()
        {
            if (!Enabled || worldReady == null || ZNet.instance == null || !ZNet.instance.IsServer() || !(bool)worldReady.GetValue(null) || ZoneSystem.instance == null || ZDOMan.instance == null) return;
            var local = Player.m_localPlayer;
            if (local != null) TrackEntry(local.GetZDOID(), local.transform.position);
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady())
                {
                    var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo != null) TrackEntry(peer.m_characterID, zdo.GetPosition());
                }
            // nextSweep is set when a sweep starts, so a sweep that lasts longer than a second
            // starts the next one only after running clears.
            if (running || Time.realtimeSinceStartup < nextSweep) return;
            nextSweep = Time.realtimeSinceStartup + 1f;
            runner.StartCoroutine(Run());
        }

        /// <summary>
        /// Returns the configured reset entry for a location instance, or null when the location
        /// has none, the entry is disabled, or its group is not "Dungeons".
        /// </summary>
        private static object ConfiguredEntry(ZoneSystem.LocationInstance instance)
        {
            if (instance.m_location == null) return null;
            // The second slot receives TryGetLocationEntry's out parameter; reflection writes it
            // back into args[1].
            var args = new object[] { instance.m_location.Hash, null };
            if (!(bool)findEntry.Invoke(null, args)) return null;
            // The entry is chosen by the location's XZ distance from the world origin, so the same
            // location type can behave differently at different distances.
            var entry = entryForDistance.Invoke(args[1], new object[] { Utils.DistanceXZ(Vector3.zero, instance.m_position) });
            return (bool)entryEnabled.GetValue(entry) && (string)entryGroup.GetValue(entry) == "Dungeons" ? entry : null;
        }

        /// <summary>
        /// Matches a player above InteriorHeight to the nearest configured dungeon whose interior
        /// contains them and starts its timer, remembering the match until they leave.
        /// </summary>
        private static void TrackEntry(ZDOID player, Vector3 position)
        {
            // The variable is true only when all three coordinates are finite; a NaN or infinite
            // position clears tracking but is never passed to the surface check.
            var surface = !float.IsNaN(position.y) && !float.IsInfinity(position.y) && !float.IsNaN(position.x) && !float.IsInfinity(position.x) && !float.IsNaN(position.z) && !float.IsInfinity(position.z);
            if (position.y <= InteriorHeight || !surface)
            {
                playerDungeons.Remove(player);
                entrySeen.Remove(player);
                entryRecheck.Remove(player);
                if (surface) TrackSurfaceEntry(player, position);
                return;
            }
            Vector2s known;
            ZDOID existing;
            // Fast path: the player is still inside the interior already matched and its proxy
            // still exists, so nothing is searched.
            if (playerDungeons.TryGetValue(player, out known) && Inside(position, known) && interiorProxies.TryGetValue(known, out existing) && ZDOMan.instance.GetZDO(existing) != null) return;
            playerDungeons.Remove(player);
            float checkAt;
            if (entryRecheck.TryGetValue(player, out checkAt) && Time.realtimeSinceStartup < checkAt) return;
            var zone = ZoneSystem.GetZone(position);
            ZDO target = null;
            Vector2s targetZone = default(Vector2s);
            var distance = float.MaxValue;
            var waiting = false;
            // Searches the player's zone and its eight neighbours, because an interior's bounds
            // can reach into an adjacent zone.
            for (var zx = -1; zx <= 1; zx++)
                for (var zy = -1; zy <= 1; zy++)
                {
                    var candidateZone = new Vector2s(zone.x + zx, zone.y + zy);
                    if (failed.Contains(candidateZone) || !GeneratedZones(ZoneSystem.instance).Contains(candidateZone)) continue;
                    ZoneSystem.LocationInstance candidate;
                    if (!Locations(ZoneSystem.instance).TryGetValue(candidateZone, out candidate) || ConfiguredEntry(candidate) == null) continue;
                    var entrance = Entrance(candidateZone, candidate.m_location.Hash);
                    if (entrance == null) continue;
                    try
                    {
                        // Until the location and room shapes are loaded the bounds cannot be
                        // built; waiting defers the decision to a later tick without starting a
                        // recheck delay.
                        if (!InteriorLoaded(candidateZone, entrance, candidate.m_location)) { waiting = true; continue; }
                        LocateInterior(candidateZone, entrance, candidate.m_location);
                    }
                    catch (Exception exception)
                    {
                        // A failing zone is excluded from every later check until ClearWorld, so
                        // one broken location does not log an error on every tick.
                        failed.Add(candidateZone);
                        logger.LogError(string.Format("Dungeon entry {0} at {1},{2} failed; automatic checks paused until the world reloads: {3}", candidate.m_location.m_prefabName, candidateZone.x, candidateZone.y, exception.GetBaseException()));
                        continue;
                    }
                    if (!Inside(position, candidateZone)) continue;
                    // Despite its name, this is the horizontal offset: size is the squared XZ
                    // distance, and the nearest entrance wins. For example, an offset of (10, 5)
                    // in x and z gives 125.
                    var vertical = entrance.GetPosition() - position;
                    var size = vertical.x * vertical.x + vertical.z * vertical.z;
                    if (size >= distance) continue;
                    target = entrance;
                    targetZone = candidateZone;
                    distance = size;
                }
            if (waiting)
            {
                // Only the first wait is recorded, so a long load does not push the start time
                // later.
                if (!entrySeen.ContainsKey(player)) entrySeen[player] = Now;
                return;
            }
            long descended;
            // With no recorded wait the timer starts now; otherwise it starts when the player
            // first appeared above InteriorHeight.
            var previous = entrySeen.TryGetValue(player, out descended) ? descended : Now;
            entrySeen.Remove(player);
            if (target == null)
            {
                // No dungeon contains the player, so the 3x3 search is repeated at most every 0.25
                // s.
                entryRecheck[player] = Time.realtimeSinceStartup + EntryRecheck;
                return;
            }
            entryRecheck.Remove(player);
            // The timer is started only on a successful match, and the match is cached for the
            // fast path.
            DungeonResetTimers.Start(target, previous);
            playerDungeons[player] = targetZone;
        }

        /// <summary>
        /// Starts the reset timer of every configured surface site whose footprint holds the
        /// player, checking each player at most every 0.25 s.
        /// </summary>
        private static void TrackSurfaceEntry(ZDOID player, Vector3 position)
        {
            float checkAt;
            if (surfaceRecheck.TryGetValue(player, out checkAt) && Time.realtimeSinceStartup < checkAt) return;
            surfaceRecheck[player] = Time.realtimeSinceStartup + EntryRecheck;
            var zone = ZoneSystem.GetZone(position);
            for (var zx = -1; zx <= 1; zx++)
                for (var zy = -1; zy <= 1; zy++)
                {
                    var candidateZone = new Vector2s(zone.x + zx, zone.y + zy);
                    if (failed.Contains(candidateZone) || !GeneratedZones(ZoneSystem.instance).Contains(candidateZone)) continue;
                    ZoneSystem.LocationInstance candidate;
                    // Sites more than 64 m beyond their exterior radius on XZ are skipped before
                    // any configuration or asset lookup.
                    if (!Locations(ZoneSystem.instance).TryGetValue(candidateZone, out candidate) || candidate.m_location == null || Utils.DistanceXZ(position, candidate.m_position) > candidate.m_location.m_exteriorRadius + 64f || ConfiguredEntry(candidate) == null) continue;
                    var location = candidate.m_location;
                    // The first call only starts an async load and returns false, so a site is
                    // considered again on a later check once its shape is cached.
                    if (!Loaded(location.Hash, location.m_prefab, locationShapes, loadingLocations, TakeLocation) || !locationShapes[location.Hash].Surface) continue;
                    var entrance = Entrance(candidateZone, location.Hash);
                    // Surface entries always start from Now, with no descent time.
                    if (entrance != null && InFootprint(position, entrance.GetPosition(), Footprint(location, locationShapes[location.Hash]))) DungeonResetTimers.Start(entrance, Now);
                }
        }

        /// <summary>
        /// Site radius is the larger of the exterior radius and the farthest network object plus 1
        /// m. For example, an exterior radius of 20 and a Reach of 25.3 give 26.3.
        /// </summary>
        private static float Footprint(ZoneSystem.ZoneLocation location, LocationShape shape) { return Mathf.Max(location.m_exteriorRadius, shape.Reach + 1f); }

        /// <summary>
        /// Requires the position to lie at or below InteriorHeight, so interior objects never fall
        /// inside a surface footprint.
        /// </summary>
        private static bool InFootprint(Vector3 position, Vector3 center, float radius) { return position.y <= InteriorHeight && Utils.DistanceXZ(position, center) <= radius; }

        /// <summary>
        /// Reports whether a location is a configured surface site, caching the answer per sweep. A
        /// false result while the shape is still loading is not cached, so the next call asks
        /// again.
        /// </summary>
        private static bool SurfaceType(ZoneSystem.LocationInstance instance)
        {
            var key = instance.m_location.Hash;
            bool known;
            if (surfaceTypes.TryGetValue(key, out known)) return known;
            if (ConfiguredEntry(instance) == null) return surfaceTypes[key] = false;
            if (!Loaded(key, instance.m_location.m_prefab, locationShapes, loadingLocations, TakeLocation)) return false;
            return surfaceTypes[key] = locationShapes[key].Surface;
        }

        /// <summary>
        /// Reuses the cached proxy while it exists, is valid and still stores this location hash.
        /// Otherwise it looks the proxy up again and updates the cache or removes the entry.
        /// </summary>
        private static ZDO Entrance(Vector2s zone, int location)
        {
            ZDOID known;
            ZDO existing;
            if (entrances.TryGetValue(zone, out known)) { existing = ZDOMan.instance.GetZDO(known); if (existing != null && existing.IsValid() && existing.GetInt(ZDOVars.s_location, 0) == location) return existing; }
            var proxy = findProxy(zone, location);
            if (proxy != null) entrances[zone] = proxy.m_uid; else entrances.Remove(zone);
            return proxy;
        }

        /// <summary>
        /// Wraps Sweep so that running is cleared when the sweep ends or throws.
        /// </summary>
        private static IEnumerator Run()
        {
            running = true;
            try { var sweep = Sweep(); while (sweep.MoveNext()) yield return sweep.Current; }
            finally { running = false; }
        }

        /// <summary>
        /// Takes a snapshot of all location instances and regenerates them in the background,
        /// yielding a frame whenever about 4 ms of real time has passed.
        /// </summary>
        private static IEnumerator Sweep()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZDOMan.instance == null) yield break;
            // One configuration snapshot serves the whole pass, so every zone in a sweep is judged
            // with the same settings.
            var config = captureConfig.Invoke(null, null);
            surfaceTypes.Clear();
            var snapshot = sweepBuffer ?? new List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>>();
            sweepBuffer = null;
            try
            {
                // The dictionary is copied because the sweep spans frames, during which zones may
                // be added.
                foreach (var instance in Locations(ZoneSystem.instance)) snapshot.Add(instance);
                var pause = Time.realtimeSinceStartup;
                foreach (var instance in snapshot)
                {
                    if (!GeneratedZones(ZoneSystem.instance).Contains(instance.Key) || failed.Contains(instance.Key)) continue;
                    // A throwing zone is marked failed and the pass continues with the next one.
                    try { Regenerate(instance.Key, config, true); }
                    catch (Exception exception) { failed.Add(instance.Key); logger.LogError(string.Format("Interior reset {0} at {1},{2} failed; automatic retries paused until the world reloads: {3}", instance.Value.m_location?.m_prefabName, instance.Key.x, instance.Key.y, exception.GetBaseException())); }
                    // The budget is measured in real time from the last yield, so a slow zone
                    // still yields right after it finishes.
                    if (Time.realtimeSinceStartup - pause >= 0.004f) { yield return null; pause = Time.realtimeSinceStartup; }
                }
            }
            finally { snapshot.Clear(); sweepBuffer = snapshot; }
        }

        /// <summary>
        /// Manual reset: loads shapes synchronously, skips the background preload and hold checks,
        /// and returns the same status strings.
        /// </summary>
        internal static string Reset(Vector2s zone, object config = null) { return Regenerate(zone, config, false); }

        /// <summary>
        /// Decides whether a zone's reset is due and possible, and returns a status word; "reset"
        /// means the site was rebuilt and its proxy restamped.
        /// </summary>
        private static string Regenerate(Vector2s zone, object config, bool background)
        {
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer()) return "disabled";
            ZoneSystem.LocationInstance instance;
            if (!Locations(ZoneSystem.instance).TryGetValue(zone, out instance) || instance.m_location == null) return "no location";
            var proxy = Entrance(zone, instance.m_location.Hash);
            // Operator precedence reads as: no proxy, or no running timer and either stamped
            // before or not a surface site. A never-stamped surface site therefore still reaches
            // its first reset without a timer.
            if (background && (proxy == null || DungeonResetTimers.Read(proxy) <= 0 && (proxy.GetLong(ResetHash) != 0 || !SurfaceType(instance)))) return "not entered";
            var entry = ConfiguredEntry(instance);
            if (entry == null) return "not a configured dungeon";
            if (proxy == null) return "no entrance";
            // In the background a missing shape starts an async load and returns "loading"; a
            // manual reset loads it synchronously.
            var shape = ShapeOf(instance.m_location, background);
            if (shape == null) return "loading";
            if (shape.Surface) return RegenerateSurface(zone, proxy, instance.m_location, shape, entry, config, background);
            // Interiors reset only after someone entered; a timer value of zero or less means no
            // entry was recorded.
            var entered = DungeonResetTimers.Read(proxy);
            if (entered <= 0) return "not entered";
            config = config ?? captureConfig.Invoke(null, null);
            var rate = (float)rateFor.Invoke(null, new[] { zone, config });
            // Not due now: a background pass that would be due within PreloadSeconds already
            // computes bounds and starts loading assets, and any other case releases assets held
            // earlier.
            if (!(bool)entryIsDue.Invoke(entry, new object[] { entered, Now, rate }))
            {
                if (background && (bool)entryIsDue.Invoke(entry, new object[] { entered, Now + PreloadSeconds, rate }))
                {
                    if (InteriorLoaded(zone, proxy, instance.m_location)) { LocateInterior(zone, proxy, instance.m_location); RebuildLoaded(zone, instance.m_location); }
                }
                else ReleaseRebuild(zone);
                return "not due";
            }
            // Interior bounds need every saved room's shape, so the background pass waits for
            // those loads before going on.
            if (background && !InteriorLoaded(zone, proxy, instance.m_location)) return "loading";
            LocateInterior(zone, proxy, instance.m_location);
            // The bounds are computed before the occupancy check, and a due reset waits for as
            // long as a player is inside.
            if (DungeonOccupancy.ContainsPlayer(zone))
            {
                ReleaseRebuild(zone);
                if (occupied.Add(zone)) logger.LogInfo(string.Format("Interior reset {0} at {1},{2} is due; waiting for its occupants to leave.", instance.m_location.m_prefabName, zone.x, zone.y));
                return "occupied";
            }
            occupied.Remove(zone);
            // Every prefab the rebuild spawns must already be loaded; until then the background
            // pass retries on later sweeps.
            if (background && !RebuildLoaded(zone, instance.m_location)) return "loading";
            int created;
            // Assets are released even when Rebuild throws, and the exception then reaches Sweep,
            // which marks the zone failed.
            try { created = Rebuild(zone, proxy, instance.m_location); }
            finally { ReleaseRebuild(zone); }
            // Takes ownership so the following writes are applied as this server's, then records
            // the reset time and sets the entry-timer key to zero.
            proxy.SetOwner(ZDOMan.GetSessionID());
            proxy.Set(ResetKey, Now);
            // Copies the reset time just written under a second key.
            proxy.Set("SLS_LOC_RESET", proxy.GetLong(ResetKey));
            proxy.Set("valheim.epiclootprogressionfix.dungeon-entry-timer", 0L);
            // A success clears any earlier failure mark, which matters when a manual reset follows
            // a failed sweep.
            failed.Remove(zone);
            logger.LogInfo(string.Format("Interior reset {0} at {1},{2}: restored {3} objects; exterior preserved.", instance.m_location.m_prefabName, zone.x, zone.y, created));
            return "reset";
        }

        private static LocationShape ShapeOf(ZoneSystem.ZoneLocation location, bool background)
        {
            if (!background) return Shape(location.Hash, location.m_prefab, locationShapes, TakeLocation);
            if (!Loaded(location.Hash, location.m_prefab, locationShapes, loadingLocations, TakeLocation)) return null;
            return locationShapes[location.Hash];
        }

        /// <summary>
        /// Resets a surface site within its footprint. The first reset of a never-stamped proxy
        /// needs no timer, only a positive zone rate.
        /// </summary>
        private static string RegenerateSurface(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location, LocationShape shape, object entry, object config, bool background)
        {
            var entered = DungeonResetTimers.Read(proxy);
            var initial = proxy.GetLong(ResetHash) == 0;
            if (entered <= 0 && !initial) return "not entered";
            config = config ?? captureConfig.Invoke(null, null);
            var rate = (float)rateFor.Invoke(null, new[] { zone, config });
            // A first reset is due whenever the rate is positive; later resets follow the entry's
            // IsDue with the entry time and zone rate.
            if (initial ? rate <= 0 : !(bool)entryIsDue.Invoke(entry, new object[] { entered, Now, rate }))
            {
                if (background && (bool)entryIsDue.Invoke(entry, new object[] { entered, Now + PreloadSeconds, rate })) RebuildLoaded(zone, location); else ReleaseRebuild(zone);
                return "not due";
            }
            // Unlike interiors, a surface site waits until no player is within the occupancy
            // margin of the zone, not merely inside it.
            if (DungeonOccupancy.PlayerNear(zone, NearMargin))
            {
                ReleaseRebuild(zone);
                if (occupied.Add(zone)) logger.LogInfo(string.Format("Surface reset {0} at {1},{2} is due; waiting until no player is nearby.", location.m_prefabName, zone.x, zone.y));
                return "occupied";
            }
            occupied.Remove(zone);
            float checkAt;
            // Only background passes honour the hold interval; a manual reset checks for blockers
            // again at once.
            if (background && heldUntil.TryGetValue(zone, out checkAt) && Time.realtimeSinceStartup < checkAt) return "held";
            var center = proxy.GetPosition();
            var radius = Footprint(location, shape);
            // A player-built bed, crafting station or listed campfire inside the footprint blocks
            // the reset, and the check repeats every HeldRecheck seconds.
            var blocker = PlayerBase(zone, center, radius);
            if (blocker != null)
            {
                ReleaseRebuild(zone);
                // The hold is logged only when it begins, not on each recheck.
                if (!heldUntil.ContainsKey(zone)) logger.LogInfo(string.Format("Surface reset {0} at {1},{2} is due; held while a player's {3} stands inside at {4}.", location.m_prefabName, zone.x, zone.y, ZNetScene.instance.GetPrefab(blocker.GetPrefab())?.name, blocker.GetPosition()));
                heldUntil[zone] = Time.realtimeSinceStartup + HeldRecheck;
                return "held";
            }
            heldUntil.Remove(zone);
            if (background && !RebuildLoaded(zone, location)) return "loading";
            int created, removed, terrain;
            // The removed-object and levelled-terrain counts come back through out parameters for
            // the log line.
            try { created = RebuildSurface(zone, proxy, location, shape, radius, out removed, out terrain); }
            finally { ReleaseRebuild(zone); }
            proxy.SetOwner(ZDOMan.GetSessionID());
            proxy.Set(ResetKey, Now);
            proxy.Set("SLS_LOC_RESET", proxy.GetLong(ResetKey));
            proxy.Set("valheim.epiclootprogressionfix.dungeon-entry-timer", 0L);
            failed.Remove(zone);
            // The log line notes when this was the site's first reset.
            logger.LogInfo(string.Format("Surface reset {0} at {1},{2}: removed {3} objects, levelled {4} terrain points and restored {5} objects", location.m_prefabName, zone.x, zone.y, removed, terrain, created) + (initial ? ", its first reset." : "."));
            return "reset";
        }

        /// <summary>
        /// Returns the first player-built blocker inside the footprint, or null; it searches the
        /// 3x3 zones around the site because the footprint can cross zone edges.
        /// </summary>
        private static ZDO PlayerBase(Vector2s zone, Vector3 center, float radius)
        {
            var blockers = BaseBlockers();
            var objects = new List<ZDO>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    findObjects(new Vector2s(zone.x + x, zone.y + y), objects);
            return objects.FirstOrDefault(value => value != null && value.IsValid() && blockers.Contains(value.GetPrefab()) && value.GetLong(CreatorHash) != 0 && InFootprint(value.GetPosition(), center, radius));
        }

        /// <summary>
        /// Builds the set of blocker prefab hashes once per world: beds, crafting stations other
        /// than the enchanting table, and fireplaces whose piece name is listed. ClearWorld
        /// discards the set.
        /// </summary>
        internal static HashSet<int> BaseBlockers()
        {
            if (baseBlockers != null) return baseBlockers;
            var set = new HashSet<int>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Only prefabs with a Piece count, and the enchanting table is excluded even
                // though it has a crafting-station role.
                if (piece == null || prefab.GetComponent<EpicLoot_UnityLib.EnchantingTable>() != null) continue;
                if (prefab.GetComponent<Bed>() == null && prefab.GetComponent<CraftingStation>() == null && (prefab.GetComponent<Fireplace>() == null || !CampfireNames.Contains(piece.m_name))) continue;
                set.Add(prefab.name.GetStableHashCode());
            }
            return baseBlockers = set;
        }

        /// <summary>
        /// Starts async loads of the location prefab and, for generated dungeons, every enabled
        /// room sharing a theme with the generator. It returns true once all of them are loaded.
        /// </summary>
        private static bool RebuildLoaded(Vector2s zone, ZoneSystem.ZoneLocation location)
        {
            List<SoftReference<GameObject>> held;
            if (!rebuildAssets.TryGetValue(zone, out held))
            {
                // Expects the location shape to be cached already; every caller reaches this point
                // after Loaded or Shape has filled it.
                var shape = locationShapes[location.Hash];
                held = new List<SoftReference<GameObject>> { location.m_prefab };
                // Rooms are selected by theme bit overlap, so any room the generator could pick is
                // loaded before the synchronous spawn.
                if (shape.Generator) held.AddRange(DungeonDB.GetRooms().Where(room => (room.m_theme & shape.Themes) != 0 && room.m_enabled).Select(room => room.m_prefab));
                foreach (var asset in held) asset.LoadAsync();
                rebuildAssets[zone] = held;
            }
            // The list is stored on the first call, so later calls only poll the loads started
            // then.
            return held.All(asset => asset.IsLoaded);
        }

        /// <summary>
        /// Releases each soft reference held for the zone and forgets the list, matching the
        /// LoadAsync calls in RebuildLoaded.
        /// </summary>
        private static void ReleaseRebuild(Vector2s zone) { List<SoftReference<GameObject>> held; if (!rebuildAssets.TryGetValue(zone, out held)) return; foreach (var asset in held) asset.Release(); rebuildAssets.Remove(zone); }

        /// <summary>
        /// A position at or below InteriorHeight is never inside. Above it, the cached bounds
        /// decide, or zone equality when no bounds are cached yet.
        /// </summary>
        internal static bool Inside(Vector3 position, Vector2s zone)
        {
            if (position.y <= InteriorHeight) return false;
            Bounds bounds;
            return !interiors.TryGetValue(zone, out bounds) ? ZoneSystem.GetZone(position).Equals(zone) : bounds.Contains(position);
        }

        /// <summary>
        /// Snaps the proxy's yaw to the nearest multiple of 22.5 degrees so regenerated objects
        /// line up with the saved layout. For example, 100 / 22.5 = 4.44, which rounds to 4 and
        /// gives 90 degrees.
        /// </summary>
        private static Quaternion RegenerationRotation(ZDO proxy)
        {
            var rotation = proxy.GetRotation().eulerAngles;
            rotation.y = Mathf.Round(rotation.y / 22.5f) * 22.5f;
            return Quaternion.Euler(rotation);
        }

        /// <summary>
        /// Builds and caches the world-space box that holds the zone's interior, keyed to the proxy
        /// that was current when it was built.
        /// </summary>
        internal static void LocateInterior(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location)
        {
            ZDOID known;
            if (interiorProxies.TryGetValue(zone, out known) && known == proxy.m_uid) return;
            var shape = Shape(location.Hash, location.m_prefab, locationShapes, TakeLocation);
            Bounds bounds;
            if (shape.Generator)
            {
                var position = GeneratorPosition(zone, proxy, shape);
                var boundsCenter = ZoneSystem.GetZonePos(ZoneSystem.GetZone(position));
                // The box is centred on the generator's zone in x and z; custom interiors shift
                // its height down by the generator's original local y.
                boundsCenter.y = position.y - (shape.Custom ? shape.GeneratorOriginal.y : 0f);
                bounds = new Bounds(boundsCenter, shape.ZoneSize);
                var generator = FindGeneratorRecord(zone, position, shape);
                // Without the saved generator ZDO no room layout is available; the exception
                // reaches the caller, which marks the zone failed.
                if (generator == null) throw new InvalidOperationException("The saved dungeon generator could not be located.");
                AddRoomBounds(ref bounds, generator);
            }
            else
            {
                // Plain locations start from a 64 x 500 x 64 box centred 5000 m above the proxy,
                // spanning 4750 to 5250 m up, and grow it to every prefab view above
                // InteriorHeight.
                bounds = new Bounds(proxy.GetPosition() + Vector3.up * 5000f, new Vector3(64, 500, 64));
                foreach (var view in shape.Views)
                {
                    var point = proxy.GetPosition() + RegenerationRotation(proxy) * view;
                    if (point.y > InteriorHeight) bounds.Encapsulate(point);
                }
            }
            // Bounds.Expand adds 4 m to the size, which is a 2 m margin on each side.
            bounds.Expand(4f);
            interiors[zone] = bounds;
            interiorProxies[zone] = proxy.m_uid;
        }

        /// <summary>
        /// Returns true once every shape that LocateInterior will need is cached, starting async
        /// loads of the location and each saved room as needed.
        /// </summary>
        private static bool InteriorLoaded(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location)
        {
            ZDOID known;
            if (interiorProxies.TryGetValue(zone, out known) && known == proxy.m_uid) return true;
            if (!Loaded(location.Hash, location.m_prefab, locationShapes, loadingLocations, TakeLocation)) return false;
            var shape = locationShapes[location.Hash];
            if (!shape.Generator) return true;
            var generator = FindGeneratorRecord(zone, GeneratorPosition(zone, proxy, shape), shape);
            byte[] rooms;
            // A missing generator record or room list counts as ready, so the LocateInterior call
            // that follows raises the error.
            if (generator == null || !SavedRooms(generator, out rooms)) return true;
            var ready = true;
            using (var reader = new BinaryReader(new MemoryStream(rooms)))
            {
                for (int count = reader.ReadInt32(), i = 0; i < count; i++)
                {
                    var value = reader.ReadInt32();
                    // The position and rotation are read only to move the reader on to the next
                    // room entry.
                    Utils.ReadVector3(reader);
                    Utils.ReadQuaternion(reader);
                    var room = DungeonDB.instance.GetRoom(value);
                    // The &= keeps polling every room even after one reports not ready, so all
                    // loads are started in a single pass.
                    if (room != null) ready &= Loaded(value, room.m_prefab, roomShapes, loadingRooms, TakeRoom);
                }
                return ready;
            }
        }

        /// <summary>
        /// Synchronous path: loads the asset, reads its shape, releases the asset, and caches the
        /// result under key.
        /// </summary>
        private static T Shape<T>(int key, SoftReference<GameObject> asset, Dictionary<int, T> shapes, Func<GameObject, T> take)
        {
            T shape;
            if (shapes.TryGetValue(key, out shape)) return shape;
            asset.Load();
            try { return shapes[key] = take(asset.Asset); }
            finally { asset.Release(); }
        }

        /// <summary>
        /// Async path: the first call starts a load and returns false, and later calls return false
        /// until it completes. Then the shape is read once, the load released and the loading entry
        /// removed; a cached shape with no load pending returns true at once.
        /// </summary>
        private static bool Loaded<T>(int key, SoftReference<GameObject> asset, Dictionary<int, T> shapes, Dictionary<int, SoftReference<GameObject>> loading, Func<GameObject, T> take)
        {
            SoftReference<GameObject> held;
            var start = !loading.TryGetValue(key, out held);
            if (start && shapes.ContainsKey(key)) return true;
            if (start) { asset.LoadAsync(); loading[key] = held = asset; }
            if (!held.IsLoaded) return false;
            try { if (!shapes.ContainsKey(key)) shapes[key] = take(held.Asset); }
            finally { held.Release(); loading.Remove(key); }
            return true;
        }

        /// <summary>
        /// Reads a location prefab's shape. Without a dungeon generator it records prefab-local
        /// view positions. With a generator it records the generator's placement and themes.
        /// </summary>
        private static LocationShape TakeLocation(GameObject prefab)
        {
            var location = prefab.GetComponent<Location>();
            var generator = location.m_generator != null ? location.m_generator : prefab.GetComponentInChildren<DungeonGenerator>(true);
            if (generator == null)
            {
                var views = prefab.GetComponentsInChildren<ZNetView>(true);
                var local = views.Select(value => prefab.transform.InverseTransformPoint(value.transform.position)).ToArray();
                // Surface means at least one view exists and none sits 1000 m or more above the
                // prefab root, so the prefab holds no interior.
                var exterior = local.Length != 0 && local.All(value => value.y < 1000f);
                // ViewPrefabs is index-aligned with Views, and Reach is the largest XZ distance of
                // any view from the prefab root.
                return new LocationShape { Views = local, Surface = exterior, ViewPrefabs = views.Select(value => Utils.GetPrefabName(value.gameObject).GetStableHashCode()).ToArray(), Reach = local.Length == 0 ? 0 : local.Max(value => new Vector2(value.x, value.z).magnitude) };
            }
            // Custom is set only when the location uses a custom interior transform and both the
            // generator and the transform are assigned.
            var custom = location.m_useCustomInteriorTransform && location.m_generator != null && location.m_interiorTransform != null;
            return new LocationShape { Generator = true, Custom = custom, GeneratorPrefab = generator.name.GetStableHashCode(), Themes = generator.m_themes, GeneratorLocal = prefab.transform.InverseTransformPoint(generator.transform.position), GeneratorOriginal = generator.transform.localPosition, InteriorOffset = custom ? location.m_interiorTransform.localPosition : Vector3.zero, ZoneSize = generator.m_zoneSize };
        }

        private static RoomShape TakeRoom(GameObject prefab)
        {
            // A room's half-extent plus every network object and connection point in prefab-local
            // space; AddRoomBounds later rotates and places these.
            return new RoomShape { Half = (Vector3)prefab.GetComponent<Room>().m_size * 0.5f, Points = prefab.GetComponentsInChildren<ZNetView>(true).Select(value => value.transform.position).Concat(prefab.GetComponentsInChildren<RoomConnection>(true).Select(connection => connection.transform.position)).Select(point => prefab.transform.InverseTransformPoint(point)).ToArray() };
        }

        /// <summary>
        /// World position at which the saved generator should sit, either relative to the proxy or,
        /// for custom interiors, relative to the zone centre.
        /// </summary>
        private static Vector3 GeneratorPosition(Vector2s zone, ZDO proxy, LocationShape shape)
        {
            // Default layout: the generator's prefab-local offset rotated by the snapped proxy yaw
            // and added to the proxy position.
            if (!shape.Custom) return proxy.GetPosition() + RegenerationRotation(proxy) * shape.GeneratorLocal;
            var position = ZoneSystem.GetZonePos(zone) + shape.InteriorOffset + shape.GeneratorOriginal;
            // Custom layout: x and z come from the zone centre and offsets, while y follows the
            // proxy plus the interior offset's y.
            position.y = proxy.GetPosition().y + shape.InteriorOffset.y;
            return position;
        }

        /// <summary>
        /// Finds the generator ZDO by prefab hash within 0.1 m of the expected position, searching
        /// the surrounding 3x3 zones.
        /// </summary>
        private static ZDO FindGeneratorRecord(Vector2s zone, Vector3 position, LocationShape shape)
        {
            var objects = new List<ZDO>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    findObjects(new Vector2s(zone.x + x, zone.y + y), objects);
            return objects.FirstOrDefault(value => value.GetPrefab() == shape.GeneratorPrefab && Vector3.Distance(value.GetPosition(), position) < 0.1f);
        }

        /// <summary>
        /// Gets the generator's room list as a byte array. It prefers the packed roomData value and
        /// otherwise rebuilds the same layout from per-room keys: count, then hash, position and
        /// rotation for each room.
        /// </summary>
        private static bool SavedRooms(ZDO generator, out byte[] bytes)
        {
            if (generator.GetByteArray(RoomData, out bytes)) return true;
            int count;
            // Neither form is present, so the caller sees no layout.
            if (!generator.GetInt(ZDOVars.s_rooms, out count)) return false;
            using (var stream = new MemoryStream())
            {
                using (var write = new BinaryWriter(stream))
                {
                    write.Write(count);
                    for (var i = 0; i < count; i++)
                    {
                        var field = "room" + i;
                        write.Write(generator.GetInt(field));
                        Utils.Write(write, generator.GetVec3(field + "_pos", Vector3.zero));
                        Utils.Write(write, generator.GetQuaternion(field + "_rot", Quaternion.identity));
                    }
                }
                bytes = stream.ToArray();
                return true;
            }
        }

        /// <summary>
        /// Grows the bounds to hold all eight rotated corners of each saved room's box and every
        /// placed object or connection point in it.
        /// </summary>
        private static void AddRoomBounds(ref Bounds bounds, ZDO generator)
        {
            byte[] rooms;
            if (!SavedRooms(generator, out rooms)) throw new InvalidOperationException("The dungeon has no saved room layout.");
            using (var reader = new BinaryReader(new MemoryStream(rooms)))
            {
                for (int count = reader.ReadInt32(), i = 0; i < count; i++)
                {
                    var hash = reader.ReadInt32();
                    var data = DungeonDB.instance.GetRoom(hash);
                    var position = Utils.ReadVector3(reader);
                    var rotation = Utils.ReadQuaternion(reader);
                    // The check comes after the position and rotation are read, and a missing room
                    // stops the whole layout.
                    if (data == null) throw new InvalidOperationException("The dungeon references a missing room.");
                    var shape = Shape(hash, data.m_prefab, roomShapes, TakeRoom);
                    for (var x = -1; x <= 1; x += 2)
                        for (var y = -1; y <= 1; y += 2)
                            for (var z = -1; z <= 1; z += 2)
                                bounds.Encapsulate(position + rotation * Vector3.Scale(shape.Half, new Vector3(x, y, z)));
                    foreach (var point in shape.Points) bounds.Encapsulate(position + rotation * point);
                }
            }
        }

        /// <summary>
        /// Interior objects for a zone: valid ZDOs from the 3x3 zones that lie inside the bounds or
        /// are fish belonging to the zone. Objects owned by another zone are excluded, while
        /// untagged ones are kept.
        /// </summary>
        private static List<ZDO> InteriorObjects(Vector2s zone)
        {
            var objects = new List<ZDO>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    findObjects(new Vector2s(zone.x + x, zone.y + y), objects);
            var owner = OwnerKey(zone);
            // long.MinValue is used as the absent-value marker for the owner tag; Distinct drops
            // repeats gathered from overlapping queries.
            return objects.Where(value => value != null && value.IsValid() && (Inside(value.GetPosition(), zone) || DungeonFish.BelongsTo(value, zone)) && (value.GetLong(OwnerHash, long.MinValue) == long.MinValue || value.GetLong(OwnerHash) == owner)).Distinct().ToList();
        }

        /// <summary>
        /// Spawns the interior again, checks it against the saved one, keeps preserved objects and
        /// destroys the rest of the old interior. On any failure the old interior is left
        /// unchanged.
        /// </summary>
        private static int Rebuild(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location)
        {
            if (operation != null) throw new InvalidOperationException("A dungeon rebuild is already running.");
            var previous = InteriorObjects(zone);
            if (previous.Count == 0) throw new InvalidOperationException("The dungeon has no saved interior; its entrance was left unchanged.");
            // Fish prefabs that DungeonFish marks ambiguous are kept in full from the old
            // interior, and every fresh copy of those prefabs is dropped later.
            var ambiguousFish = new HashSet<int>(previous.Where(value => DungeonFish.Ambiguous(value) && DungeonFish.IsFish(value)).Select(value => value.GetPrefab()));
            var preserve = previous.Where(value => Preserve(value) || ambiguousFish.Contains(value.GetPrefab()) || DungeonFish.Supplies(value, ambiguousFish)).ToList();
            var current = new Operation { Zone = zone, Entrance = proxy.GetPosition() };
            var temporary = new List<GameObject>();
            // Random.state is saved here and restored in the finally block, so the spawn does not
            // disturb other random draws.
            var randomState = Random.state;
            location.m_prefab.Load();
            var asset = location.m_prefab.Asset;
            // The prefab asset's transform and its interior and generator offsets are recorded,
            // and the finally block puts them back after SpawnLocation.
            var assetPosition = asset.transform.position;
            var assetRotation = asset.transform.rotation;
            var altLocation = asset.GetComponent<Location>();
            var transform = altLocation.m_interiorTransform;
            var generator = altLocation.m_generator;
            var altPosition = transform != null ? transform.localPosition : Vector3.zero;
            var altRotation = transform != null ? transform.localRotation : Quaternion.identity;
            var generatorPosition = generator != null ? generator.transform.localPosition : Vector3.zero;
            var rebuilt = false;
            try
            {
                operation = current;
                // The seed depends only on the world seed and the zone. For example, seed 1000
                // with zone (2, -3) gives 1000 + 8542 - 27561 = -18019, so each rebuild of a zone
                // uses the same seed.
                var seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;
                // With operation set, the hooks drop views that would land below InteriorHeight,
                // skip proxy creation and record every created ZDO.
                Spawn(ZoneSystem.instance, location, seed, current.Entrance, RegenerationRotation(proxy), ZoneSystem.SpawnMode.Ghost, temporary, false);
                if (current.Created.Count == 0) throw new InvalidOperationException("Dungeon generation produced no interior.");
                // Any new object outside the cached bounds aborts the rebuild before old objects
                // are touched.
                var strayed = current.Created.FirstOrDefault(zdo => !Inside(zdo.GetPosition(), zone));
                if (strayed != null) throw new InvalidOperationException(string.Format("Dungeon generation crossed its interior boundary: {0} at {1}, bounds {2}.", ZNetScene.instance.GetPrefab(strayed.GetPrefab())?.name, strayed.GetPosition(), interiors[zone]));
                // Throws unless each saved generator finds a fresh twin with the same room layout.
                VerifyRooms(previous, current.Created);
                // Precedence: a fresh fish is dropped when its prefab is ambiguous; any other
                // object is dropped when it supplies ambiguous fish or sits within 5 cm (0.0025 =
                // 0.05 squared) of a preserved object of the same prefab.
                foreach (var fresh in current.Created.ToArray())
                    if (DungeonFish.IsFish(fresh) ? ambiguousFish.Contains(fresh.GetPrefab()) : DungeonFish.Supplies(fresh, ambiguousFish) || preserve.Any(saved => saved.GetPrefab() == fresh.GetPrefab() && (saved.GetPosition() - fresh.GetPosition()).sqrMagnitude < 0.0025f)) { destroy(fresh); current.Created.Remove(fresh); }
                // The old interior is destroyed only after every check has passed, and preserved
                // objects are left as they were.
                foreach (var old in previous)
                    if (!preserve.Contains(old)) destroy(old);
                rebuilt = true;
                return current.Created.Count;
            }
            finally
            {
                operation = null;
                ZNetView.FinishGhostInit();
                // Each ghost view is detached from its ZDO before its GameObject is destroyed, so
                // the recorded ZDOs remain.
                foreach (var view in current.Views) if (view != null) { view.ResetZDO(); UnityEngine.Object.DestroyImmediate(view.gameObject); }
                foreach (var value in temporary) if (value != null) UnityEngine.Object.DestroyImmediate(value);
                // On failure every ZDO the spawn created is destroyed, so a rejected rebuild
                // leaves nothing behind.
                if (!rebuilt) foreach (var zdo in current.Created) if (zdo.IsValid()) destroy(zdo);
                asset.transform.SetPositionAndRotation(assetPosition, assetRotation);
                if (transform != null) { transform.localPosition = altPosition; transform.localRotation = altRotation; }
                if (generator != null) generator.transform.localPosition = generatorPosition;
                // Random spawn and random object components on the shared prefab asset are reset
                // so the next spawn starts from the prefab's own state.
                foreach (var spawn in asset.GetComponentsInChildren<RandomSpawn>(true)) spawn.Reset();
                foreach (var value in asset.GetComponentsInChildren<RandomObject>(true)) value.Reset();
                location.m_prefab.Release();
                Random.state = randomState;
            }
        }

        /// <summary>
        /// Clears the old site inside the footprint, spawns a fresh one, and also levels terrain
        /// edits there. It returns the created count and reports removed objects and levelled
        /// points through out parameters.
        /// </summary>
        private static int RebuildSurface(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location, LocationShape shape, float radius, out int removed, out int terrain)
        {
            if (operation != null) throw new InvalidOperationException("A dungeon rebuild is already running.");
            var center = proxy.GetPosition();
            var rotation = RegenerationRotation(proxy);
            var owner = OwnerKey(zone);
            var previous = new List<ZDO>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    findObjects(new Vector2s(zone.x + x, zone.y + y), previous);
            // Distinct drops ZDOs gathered more than once by the overlapping zone queries.
            previous = previous.Where(value => value != null && value.IsValid()).Distinct().ToList();
            var slots = new HashSet<ValueTuple<int, int, int, int>>();
            // A slot is the grid cell where each prefab view of the site lands after placement,
            // used to recognise objects the site itself produced.
            for (var i = 0; i < shape.Views.Length; i++) slots.Add(Cell(shape.ViewPrefabs[i], center + rotation * shape.Views[i]));
            var removal = new HashSet<ZDO>();
            var siteObjects = new HashSet<ValueTuple<int, int, int, int>>();
            // An object belongs to the site when it carries this zone's owner tag or sits within
            // one cell of a slot for the same prefab.
            bool Claimed(ZDO value) { return value.GetLong(OwnerHash, long.MinValue) == owner || Near(slots, value.GetPrefab(), value.GetPosition()); }
            foreach (var value in previous)
            {
                // The entrance, zone controllers and terrain compilers are never removed; terrain
                // is handled by ResetTerrain.
                if (value.m_uid == proxy.m_uid || value.GetPrefab() == ZoneControl || value.GetPrefab() == TerrainCompiler) continue;
                var inside = InFootprint(value.GetPosition(), center, radius);
                var prefab = ZNetScene.instance.GetPrefab(value.GetPrefab());
                var creator = value.GetLong(CreatorHash) != 0;
                // An unknown prefab inside the footprint aborts the reset unless a player built
                // it, and in that case it is removed.
                if (prefab == null) { if (inside && !creator) throw new InvalidOperationException(string.Format("Object {0} at {1} has prefab hash {2}, which no installed mod registers; its site was left unchanged.", value.m_uid, value.GetPosition(), value.GetPrefab())); if (inside) removal.Add(value); continue; }
                // Players, tombstones and tamed creatures survive, whether inside the footprint or
                // not.
                if (prefab.GetComponent<Player>() != null || prefab.GetComponent<TombStone>() != null || Tamed(value)) continue;
                var character = prefab.GetComponent<Character>() != null;
                var regenerated = Claimed(value);
                if (inside && regenerated) siteObjects.Add(Cell(value.GetPrefab(), value.GetPosition()));
                // Inside the footprint, site, player-built, character, dropped-item and
                // terrain-modifier objects are removed. A character whose spawn point lies in the
                // footprint is removed even after it has wandered out.
                if (inside && (regenerated || creator || character || prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<TerrainModifier>() != null) || character && InFootprint(value.GetVec3(ZDOVars.s_spawnPoint, value.GetPosition()), center, radius)) removal.Add(value);
            }
            foreach (var value in removal.ToArray())
            {
                // Objects linked to a removed object through a Spawned connection are removed too,
                // unless tamed or a player; the pass covers one level of links only.
                if (value.GetConnectionType() != ZDOExtraData.ConnectionType.Spawned) continue;
                var connected = ZDOMan.instance.GetZDO(value.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
                if (connected == null || !connected.IsValid() || Tamed(connected)) continue;
                var prefab = ZNetScene.instance.GetPrefab(connected.GetPrefab());
                if (prefab == null || prefab.GetComponent<Player>() == null) removal.Add(connected);
            }
            var current = new Operation { Zone = zone, Entrance = center, Surface = true };
            var temporary = new List<GameObject>();
            var randomState = Random.state;
            location.m_prefab.Load();
            var asset = location.m_prefab.Asset;
            var assetPosition = asset.transform.position;
            var assetRotation = asset.transform.rotation;
            var rebuilt = false;
            // Local checks used after the spawn: every new object must lie within the footprint,
            // and a match means sitting within one cell of a claimed old object of the same
            // prefab.
            bool NewCrossesSite(ZDO zdo) { return !InFootprint(zdo.GetPosition(), center, radius); }
            bool NewMatchesSite(ZDO zdo) { return Near(siteObjects, zdo.GetPrefab(), zdo.GetPosition()); }
            try
            {
                operation = current;
                var seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;
                Spawn(ZoneSystem.instance, location, seed, center, rotation, ZoneSystem.SpawnMode.Ghost, temporary, false);
                if (current.Created.Count == 0) throw new InvalidOperationException("Site generation produced nothing.");
                var strayed = current.Created.FirstOrDefault(NewCrossesSite);
                if (strayed != null) throw new InvalidOperationException(string.Format("Site generation crossed its footprint: {0} at {1}, radius {2} around {3}.", ZNetScene.instance.GetPrefab(strayed.GetPrefab())?.name, strayed.GetPosition(), radius, center));
                var confirmed = current.Created.Count(NewMatchesSite);
                // At least half the new objects must match the old site. For example, 19 of 40
                // gives 38 < 40 and aborts, while 20 of 40 passes.
                if (confirmed * 2 < current.Created.Count) throw new InvalidOperationException(string.Format("Only {0} of {1} regenerated objects match the saved site; it was left unchanged.", confirmed, current.Created.Count));
                // Old objects and terrain edits change only after the fresh site has passed both
                // checks.
                terrain = ResetTerrain(zone, center, radius);
                foreach (var old in removal) destroy(old);
                removed = removal.Count;
                rebuilt = true;
                return current.Created.Count;
            }
            finally
            {
                operation = null;
                ZNetView.FinishGhostInit();
                foreach (var view in current.Views) if (view != null) { view.ResetZDO(); UnityEngine.Object.DestroyImmediate(view.gameObject); }
                foreach (var value in temporary) if (value != null) UnityEngine.Object.DestroyImmediate(value);
                if (!rebuilt) foreach (var zdo in current.Created) if (zdo.IsValid()) destroy(zdo);
                asset.transform.SetPositionAndRotation(assetPosition, assetRotation);
                foreach (var spawn in asset.GetComponentsInChildren<RandomSpawn>(true)) spawn.Reset();
                foreach (var value in asset.GetComponentsInChildren<RandomObject>(true)) value.Reset();
                location.m_prefab.Release();
                Random.state = randomState;
            }
        }

        /// <summary>
        /// Counts an animal as tamed when its tamed flag is set or a taming timer is still running.
        /// </summary>
        private static bool Tamed(ZDO value) { return value.GetBool(ZDOVars.s_tamed, false) || value.GetFloat(ZDOVars.s_tameTimeLeft, 0f) > 0; }

        /// <summary>
        /// Quantises a position to a 5 cm grid per prefab. For example, x = 1.234 becomes
        /// round(24.68) = 25.
        /// </summary>
        private static ValueTuple<int, int, int, int> Cell(int prefab, Vector3 position) { return new ValueTuple<int, int, int, int>(prefab, Mathf.RoundToInt(position.x * 20f), Mathf.RoundToInt(position.y * 20f), Mathf.RoundToInt(position.z * 20f)); }

        /// <summary>
        /// Tests the 27 cells around the position for the same prefab, which tolerates about one 5
        /// cm cell of drift on each axis.
        /// </summary>
        private static bool Near(HashSet<ValueTuple<int, int, int, int>> cells, int prefab, Vector3 position)
        {
            var cell = Cell(prefab, position);
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    for (var z = -1; z <= 1; z++)
                        if (cells.Contains(new ValueTuple<int, int, int, int>(prefab, cell.Item2 + x, cell.Item3 + y, cell.Item4 + z))) return true;
            return false;
        }

        /// <summary>
        /// Clears height and paint edits within the radius from each terrain compiler in the 3x3
        /// zones, rewriting only records that changed, and returns the number of cleared entries.
        /// </summary>
        private static int ResetTerrain(Vector2s zone, Vector3 center, float radius)
        {
            var changed = 0;
            var all = new List<ZDO>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    findObjects(new Vector2s(zone.x + x, zone.y + y), all);
            foreach (var compiler in all.Where(value => value != null && value.IsValid() && value.GetPrefab() == TerrainCompiler).Distinct())
            {
                var data = compiler.GetByteArray(ZDOVars.s_TCData);
                if (data == null) continue;
                // The record is read in order: revision, version, a vector and a float that are
                // skipped, the vertex count with a present flag and height and smooth values per
                // vertex, then paint entries with a flag and RGBA each.
                var package = new ZPackage(Utils.Decompress(data));
                var revision = package.ReadInt();
                var version = package.ReadInt();
                package.ReadVector3();
                package.ReadSingle();
                var length = package.ReadInt();
                var size = Mathf.RoundToInt(Mathf.Sqrt(length));
                // The vertex grid must be square and at least 2 x 2; anything else aborts the
                // surface reset before objects are destroyed.
                if (size * size != length || size < 2) throw new InvalidOperationException(string.Format("The terrain record at {0} has an unexpected size, {1}.", compiler.GetPosition(), length));
                var scale = size - 1;
                var heightPresent = new bool[length];
                var heights = new float[length];
                var smooth = new float[length];
                for (var i = 0; i < length; i++)
                {
                    heightPresent[i] = package.ReadBool();
                    if (!heightPresent[i]) continue;
                    heights[i] = package.ReadSingle();
                    smooth[i] = package.ReadSingle();
                }
                var paintCount = package.ReadInt();
                var paintPresent = new bool[paintCount];
                var colors = new Color[paintCount];
                for (var i = 0; i < paintCount; i++)
                {
                    paintPresent[i] = package.ReadBool();
                    if (!paintPresent[i]) continue;
                    colors[i] = new Color(package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
                }
                // Each compiler spans 64 m, so step is metres per vertex. For example, size 65
                // gives scale 64 and a step of 1 m.
                var step = 64f / scale;
                var offset = center - compiler.GetPosition();
                // The site centre becomes a vertex index around the grid middle. For example, 10 m
                // east with a 1 m step gives floor(10.5) + 32 = 42.
                var cx = Mathf.FloorToInt(offset.x / step + 0.5f) + scale / 2;
                var cy = Mathf.FloorToInt(offset.z / step + 0.5f) + scale / 2;
                var px = Mathf.FloorToInt(offset.x / step + 0.5f + (scale + 1) / 2);
                var py = Mathf.FloorToInt(offset.z / step + 0.5f + (scale + 1) / 2);
                // Distances are compared squared in grid units. For example, a 20 m radius with a
                // 1 m step gives a limit of 400.
                var limit = (radius / step) * (radius / step);
                var before = changed;
                for (var y = 0; y < size; y++)
                    for (var x = 0; x < size; x++)
                    {
                        var index = y * size + x;
                        if (heightPresent[index] && (cx - x) * (cx - x) + (cy - y) * (cy - y) <= limit) { heightPresent[index] = false; heights[index] = 0f; smooth[index] = 0f; changed++; }
                        // Paint is cleared only when the paint grid has as many entries as the
                        // height grid, so indices line up.
                        if (paintCount == length && paintPresent[index] && (px - x) * (px - x) + (py - y) * (py - y) <= limit) { paintPresent[index] = false; changed++; }
                    }
                if (changed != before)
                {
                    var output = new ZPackage();
                    output.Write(revision);
                    // The rewritten record raises the version by one, and the centre and radius
                    // are written in the slots that were skipped when reading.
                    output.Write(version + 1);
                    output.Write(center);
                    output.Write(radius);
                    output.Write(length);
                    for (var i = 0; i < length; i++)
                    {
                        output.Write(heightPresent[i]);
                        if (!heightPresent[i]) continue;
                        output.Write(heights[i]);
                        output.Write(smooth[i]);
                    }
                    output.Write(paintCount);
                    for (var i = 0; i < paintCount; i++)
                    {
                        output.Write(paintPresent[i]);
                        if (!paintPresent[i]) continue;
                        output.Write(colors[i].r);
                        output.Write(colors[i].g);
                        output.Write(colors[i].b);
                        output.Write(colors[i].a);
                    }
                    // Ownership is taken before the write so the change is applied as this
                    // server's.
                    compiler.SetOwner(ZDOMan.GetSessionID());
                    compiler.Set(ZDOVars.s_TCData, Utils.Compress(output.GetArray()));
                }
            }
            return changed;
        }

        /// <summary>
        /// Chooses which old interior objects survive a rebuild: fish by DungeonFish's rule;
        /// players, tombstones and dropped items always; other objects when player-built or tamed.
        /// </summary>
        private static bool Preserve(ZDO zdo)
        {
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // An unknown prefab aborts the whole rebuild, and the sweep then marks the zone
            // failed.
            if (prefab == null) throw new InvalidOperationException(string.Format("Interior object {0} at {1} has prefab hash {2}, which no installed mod registers; its dungeon was left unchanged.", zdo.m_uid, zdo.GetPosition(), zdo.GetPrefab()));
            if (prefab.GetComponent<Fish>()) return DungeonFish.Preserve(zdo);
            if (prefab.GetComponent<Player>() || prefab.GetComponent<TombStone>() || prefab.GetComponent<ItemDrop>()) return true;
            return zdo.GetLong(CreatorHash) != 0 || zdo.GetBool(ZDOVars.s_tamed);
        }

        /// <summary>
        /// Every old object that has a saved room layout needs a fresh object of the same prefab
        /// within 5 cm whose packed layout matches, or the rebuild is rejected.
        /// </summary>
        private static void VerifyRooms(List<ZDO> old, List<ZDO> fresh)
        {
            foreach (var saved in old)
            {
                byte[] oldRooms;
                if (!SavedRooms(saved, out oldRooms)) continue;
                var fromNew = fresh.FirstOrDefault(zdo => zdo.GetPrefab() == saved.GetPrefab() && (zdo.GetPosition() - saved.GetPosition()).sqrMagnitude < 0.0025f);
                byte[] newRooms;
                if (fromNew == null || !fromNew.GetByteArray(RoomData, out newRooms) || !SameRooms(oldRooms, newRooms)) throw new InvalidOperationException("The regenerated room layout differs from the saved dungeon; the existing interior was retained.");
            }
        }

        /// <summary>
        /// Layouts match when the counts agree, each room hash is equal, positions differ by at
        /// most 0.01 m and rotations by at most 0.01 degrees, and both streams are fully read.
        /// </summary>
        internal static bool SameRooms(byte[] before, byte[] after)
        {
            using (var oldStream = new BinaryReader(new MemoryStream(before)))
            using (var newStream = new BinaryReader(new MemoryStream(after)))
            {
                var count = oldStream.ReadInt32();
                if (count != newStream.ReadInt32()) return false;
                for (var i = 0; i < count; i++)
                {
                    if (oldStream.ReadInt32() != newStream.ReadInt32()) return false;
                    if (Vector3.Distance(Utils.ReadVector3(oldStream), Utils.ReadVector3(newStream)) > 0.01f) return false;
                    if (Quaternion.Angle(Utils.ReadQuaternion(oldStream), Utils.ReadQuaternion(newStream)) > 0.01f) return false;
                }
                return oldStream.BaseStream.Position == before.Length && newStream.BaseStream.Position == after.Length;
            }
        }

        private static IEnumerable<CodeInstruction> FilterExteriorSpawns(IEnumerable<CodeInstruction> instructions) { return Transpilers.CallInstead(instructions, x => x.Calls(AccessTools.PropertyGetter(typeof(GameObject), "activeSelf")), AccessTools.Method(typeof(DungeonInteriors), "SpawnInteriorView"), 1, "Valheim's location spawn loop changed; expected one network-object filter."); }

        /// <summary>
        /// Outside a rebuild this returns the original activeSelf result. Surface rebuilds keep
        /// every view, and interior rebuilds keep a view only when its prefab-local y plus the
        /// entrance y lies above InteriorHeight; with the entrance at 30 m, a view at y 4990 lands
        /// at 5020 and is kept, while one at y 2 lands at 32 and is dropped.
        /// </summary>
        private static bool SpawnInteriorView(GameObject prefab) { return prefab.activeSelf && (operation == null || operation.Surface || prefab.transform.position.y + operation.Entrance.y > InteriorHeight); }
        /// <summary>
        /// Returning false from this Harmony prefix skips CreateLocationProxy while a rebuild runs.
        /// </summary>
        private static bool KeepEntrance() { return operation == null; }
        private static void NoteProxy() { creatingProxy = operation == null; createdProxy = null; }
        /// <summary>
        /// A proxy created outside a rebuild is stamped with the current time, so the timer-free
        /// first surface reset applies only to proxies that carry no stamp.
        /// </summary>
        private static void StampProxy() { if (creatingProxy && createdProxy != null && createdProxy.IsValid() && createdProxy.GetLong(ResetHash) == 0) createdProxy.Set(ResetKey, Now); creatingProxy = false; createdProxy = null; }
        /// <summary>
        /// Packs the zone into one long with x in the high 32 bits and y in the low 32. For
        /// example, (1, -1) gives 4294967296 | 4294967295 = 8589934591.
        /// </summary>
        private static long OwnerKey(Vector2s zone) { return ((long)(uint)zone.x << 32) | (uint)zone.y; }
        /// <summary>
        /// Takes the first ZDO created during CreateLocationProxy as the new proxy. During a
        /// rebuild it tags each new ZDO with the zone's owner key and collects it.
        /// </summary>
        private static void RecordCreated(ZDO __result) { if (creatingProxy && __result != null && createdProxy == null) createdProxy = __result; if (operation == null || __result == null) return; __result.Set("SLS_LOC_OWNER", OwnerKey(operation.Zone)); operation.Created.Add(__result); }
        private static void RecordView(ZNetView __instance) { if (operation != null && __instance.GetZDO() != null) operation.Views.Add(__instance); }
        /// <summary>
        /// Drops all per-world state and releases every soft reference still held by pending loads
        /// or rebuilds, so load and release calls stay balanced.
        /// </summary>
        private static void ClearWorld()
        {
            occupied.Clear(); failed.Clear(); interiors.Clear(); interiorProxies.Clear(); playerDungeons.Clear(); entrySeen.Clear(); entrances.Clear(); entryRecheck.Clear(); heldUntil.Clear(); surfaceRecheck.Clear(); surfaceTypes.Clear(); baseBlockers = null; creatingProxy = false; createdProxy = null; running = false; nextSweep = 0; DungeonOccupancy.Clear();
            foreach (var asset in loadingLocations.Values.Concat(loadingRooms.Values).Concat(rebuildAssets.Values.SelectMany(held => held))) asset.Release();
            loadingLocations.Clear(); loadingRooms.Clear(); rebuildAssets.Clear();
        }

        /// <summary>
        /// Generator shapes fill the generator fields and leave Surface false; plain shapes fill
        /// Views, ViewPrefabs, Reach and Surface.
        /// </summary>
        private sealed class LocationShape { internal bool Generator; internal bool Custom; internal bool Surface; internal int GeneratorPrefab; internal Room.Theme Themes; internal Vector3 GeneratorLocal; internal Vector3 GeneratorOriginal; internal Vector3 InteriorOffset; internal Vector3 ZoneSize; internal Vector3[] Views; internal int[] ViewPrefabs; internal float Reach; }
        private sealed class RoomShape { internal Vector3 Half; internal Vector3[] Points; }
        /// <summary>
        /// State of the single running rebuild: the target zone, the spawn point, whether it is a
        /// surface site, and the ZDOs and views created during the spawn.
        /// </summary>
        private sealed class Operation { internal Vector2s Zone; internal Vector3 Entrance; internal bool Surface; internal readonly List<ZDO> Created = new List<ZDO>(); internal readonly List<ZNetView> Views = new List<ZNetView>(); }
    }
}
