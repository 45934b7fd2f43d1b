/*
 * Resets the interiors of dungeon locations, the parts that sit above y 3000, on the server while
 * leaving the entrance outside intact. It uses StarLevelSystem's location-reset configuration,
 * reached by reflection. Initialize binds those members and installs Harmony patches. Tick records
 * which dungeon each player is inside and starts a throttled coroutine sweep that calls Reset for
 * every generated location zone. Reset checks configuration, entry activity, due time and
 * occupancy. LocateInterior then derives the interior bounds, and Rebuild respawns the location in
 * ghost mode while the static operation is set, so the patches capture new objects and suppress
 * exterior spawns and a new entrance. Per-zone caches persist until ZNet.Shutdown clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
    internal static class DungeonInteriors {
        /// <summary>
        /// Key on the entrance proxy holding the Unix time of the last interior reset; Reset copies
        /// the same value into StarLevelSystem's own reset key.
        /// </summary>
        internal const string ResetKey = "epicloot_progression_interior_reset";
        /// <summary>
        /// A position counts as interior only when its y is above this height; Inside, TrackEntry
        /// and SpawnInteriorView all test against it.
        /// </summary>
        internal const float InteriorHeight = 3000f;
        /// <summary>
        /// Reads ZoneSystem's private per-zone location map on each use, so lookups always see the
        /// current world.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, ZoneSystem.LocationInstance>> Locations = AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector2s, ZoneSystem.LocationInstance>>("m_locationInstances");
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones = AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
        /// <summary>
        /// Calls ZoneSystem's private SpawnLocation directly; Rebuild uses it in ghost mode while
        /// operation is set, so the patched filters decide what gets spawned.
        /// </summary>
        private static readonly Func<ZoneSystem, ZoneSystem.ZoneLocation, int, Vector3, Quaternion,
            ZoneSystem.SpawnMode, List<GameObject>, bool, GameObject> Spawn =
            AccessTools.MethodDelegate<Func<ZoneSystem, ZoneSystem.ZoneLocation, int, Vector3, Quaternion,
                ZoneSystem.SpawnMode, List<GameObject>, bool, GameObject>>(AccessTools.Method(
                typeof(ZoneSystem), "SpawnLocation"));
        internal static bool Enabled => Plugin.DungeonInteriorResets.Value;
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private static ManualLogSource logger;
        /// <summary>
        /// Reflective handles into StarLevelSystem, bound by Initialize; they stay null when that
        /// mod is absent, and Tick bails out on a null worldReady.
        /// </summary>
        private static MethodInfo findEntry, entryForDistance, entryIsDue, captureConfig, rateFor;
        private static FieldInfo entryEnabled, entryGroup, entrySeconds, worldReady;
        private static MonoBehaviour runner;
        /// <summary>
        /// Set while the sweep coroutine runs, so Tick never starts a second one; nextSweep is the
        /// real time before which no new sweep starts.
        /// </summary>
        private static bool running;
        private static float nextSweep;
        private static Func<Vector2s, int, ZDO> findProxy;
        private static Action<Vector2s, List<ZDO>> findObjects;
        /// <summary>
        /// occupied holds zones whose reset is due but blocked by players, so the waiting message
        /// is logged once per wait; failed holds zones that threw and are skipped until ClearWorld.
        /// </summary>
        private static readonly HashSet<Vector2s> occupied = new();
        private static readonly HashSet<Vector2s> failed = new();
        /// <summary>
        /// Expanded interior bounds per zone, paired with the proxy ZDOID they were computed from,
        /// so LocateInterior recomputes only when the entrance proxy changes.
        /// </summary>
        private static readonly Dictionary<Vector2s, Bounds> interiors = new();
        private static readonly Dictionary<Vector2s, ZDOID> interiorProxies = new();
        /// <summary>
        /// Dungeon zone each player was last found inside, letting TrackEntry skip the neighbour
        /// search while they stay within it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector2s> playerDungeons = new();
        private static Action<ZDO> destroy;
        /// <summary>
        /// State of the single rebuild in progress; while operation is non-null, the Harmony hooks
        /// add every new ZDO and ZNetView to it.
        /// </summary>
        private sealed class Operation {
            internal Vector2s Zone;
            internal Vector3 Entrance;
            internal readonly List<ZDO> Created = new();
            internal readonly List<ZNetView> Views = new();
        }
        private static Operation operation;

        /// <summary>
        /// Without StarLevelSystem, enabling the feature is a startup error; with the feature off,
        /// the method returns and leaves every reflective field null. GetType with throwOnError
        /// true makes a renamed type throw at once.
        /// </summary>
        internal static void Initialize(Harmony harmony, ManualLogSource log, MonoBehaviour host) {
            logger = log;
            runner = host;
            if (!StarLevelSystem.Installed) {
                if (Enabled) throw new InvalidOperationException("Interior-only resets require StarLevelSystem.");
                return;
            }
            Assembly starAssembly = StarLevelSystem.Assembly;
            var data = starAssembly.GetType("StarLevelSystem.Data.LocationResetData", true);
            var resolved = data.GetNestedType("ResolvedResetEntry",
                BindingFlags.Public | BindingFlags.NonPublic);
            var targets = starAssembly.GetType("StarLevelSystem.modules.LocationReset.ResetTargets", true);
            worldReady = AccessTools.Field(starAssembly.GetType(
                "StarLevelSystem.modules.LocationReset.LocationResetControl", true), "Ready");
            findEntry = AccessTools.Method(data, "TryGetLocationEntry");
            entryForDistance = AccessTools.Method(resolved, "ForDistance");
            entryIsDue = AccessTools.Method(resolved, "IsDue");
            entryEnabled = AccessTools.Field(resolved, "Enabled");
            entryGroup = AccessTools.Field(resolved, "GroupName");
            entrySeconds = AccessTools.Field(resolved, "ResetSeconds");
            captureConfig = AccessTools.Method(starAssembly.GetType(
                "StarLevelSystem.modules.LocationReset.LocationResetConfigSnapshot", true), "Capture");
            rateFor = AccessTools.Method(starAssembly.GetType(
                "StarLevelSystem.modules.LocationReset.ZoneRates", true), "MultiplierFor");
            findProxy = AccessTools.MethodDelegate<Func<Vector2s, int, ZDO>>(AccessTools.Method(targets,
                "FindLocationProxy", new[] { typeof(Vector2s), typeof(int) }));
            findObjects = AccessTools.MethodDelegate<Action<Vector2s, List<ZDO>>>(
                AccessTools.Method(starAssembly.GetType(
                    "StarLevelSystem.modules.LocationReset.ZoneObjects", true), "FindObjects"));
            destroy = AccessTools.MethodDelegate<Action<ZDO>>(AccessTools.Method(targets, "DestroyZdo"));
            // A missing member among these aborts setup before any patch is installed.
            if (findEntry == null || entryForDistance == null || entryIsDue == null || entryEnabled == null ||
                entryGroup == null || entrySeconds == null || captureConfig == null || rateFor == null ||
                worldReady == null) {
                throw new InvalidOperationException(
                    "StarLevelSystem's dungeon reset configuration changed.");
            }
            // The transpiler swaps SpawnLocation's activeSelf filter, the prefix blocks a new
            // entrance during rebuilds, the two postfixes record what a rebuild creates, and the
            // Shutdown postfix drops per-world caches.
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "SpawnLocation"),
                transpiler: new HarmonyMethod(typeof(DungeonInteriors), nameof(FilterExteriorSpawns)));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "CreateLocationProxy"),
                prefix: new HarmonyMethod(typeof(DungeonInteriors), nameof(KeepEntrance)));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "CreateNewZDO",
                new[] { typeof(Vector3), typeof(int) }), postfix: new HarmonyMethod(
                typeof(DungeonInteriors), nameof(RecordCreated)));
            harmony.Patch(AccessTools.Method(typeof(ZNetView), "Awake"), postfix: new HarmonyMethod(
                typeof(DungeonInteriors), nameof(RecordView)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"),
                postfix: new HarmonyMethod(typeof(DungeonInteriors), nameof(ClearWorld)));
            DungeonOccupancy.Initialize(harmony);
        }

        /// <summary>
        /// Runs only on the server once StarLevelSystem reports its world ready. The host player is
        /// tracked by its transform, and each ready peer by its character ZDO position.
        /// </summary>
        internal static void Tick() {
            if (!Enabled || worldReady == null || !(bool)worldReady.GetValue(null) || ZNet.instance == null ||
                !ZNet.instance.IsServer() || ZoneSystem.instance == null || ZDOMan.instance == null)
                return;
            Player player = Player.m_localPlayer;
            if (player != null) TrackEntry(player.GetZDOID(), player.transform.position);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                if (!peer.IsReady()) continue;
                ZDO proxy = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (proxy != null) TrackEntry(peer.m_characterID, proxy.GetPosition());
            }
            // Starts at most one sweep per second of real time, and never while the previous one
            // is still running.
            if (running || Time.realtimeSinceStartup < nextSweep) return;
            nextSweep = Time.realtimeSinceStartup + 1f;
            runner.StartCoroutine(Run());
        }

        /// <summary>
        /// The lookup returns the entry through arguments[1], the out parameter. The entry is then
        /// resolved for the location's horizontal distance from the world origin. It is returned
        /// only when enabled and grouped as "Dungeons"; callers treat null as an unmanaged
        /// location.
        /// </summary>
        private static object ConfiguredEntry(ZoneSystem.LocationInstance instance) {
            if (instance.m_location == null) return null;
            object[] arguments = { instance.m_location.Hash, null };
            if (!(bool)findEntry.Invoke(null, arguments)) return null;
            object entry = entryForDistance.Invoke(arguments[1], new object[] {
                Utils.DistanceXZ(Vector3.zero, instance.m_position) });
            return (bool)entryEnabled.GetValue(entry) &&
                   (string)entryGroup.GetValue(entry) == "Dungeons" ? entry : null;
        }

        /// <summary>
        /// Positions at or below the interior height, with a NaN y (the comparison fails) or with
        /// non-finite x or z clear the player's record.
        /// </summary>
        private static void TrackEntry(ZDOID player, Vector3 position) {
            if (!(position.y > InteriorHeight) || float.IsInfinity(position.y) || float.IsNaN(position.x) ||
                float.IsInfinity(position.x) || float.IsNaN(position.z) || float.IsInfinity(position.z)) {
                playerDungeons.Remove(player);
                return;
            }
            // The player is still inside the cached dungeon and its proxy still exists, so no
            // search is needed.
            if (playerDungeons.TryGetValue(player, out Vector2s current) && Inside(position, current) &&
                interiorProxies.TryGetValue(current, out ZDOID currentProxy) &&
                ZDOMan.instance.GetZDO(currentProxy) != null) return;
            playerDungeons.Remove(player);
            Vector2s playerZone = ZoneSystem.GetZone(position);
            ZDO result = null;
            Vector2s resultZone = default;
            float distance = float.MaxValue;
            // Searches the 3×3 zones around the player, since the interior need not lie in the
            // same zone as the entrance.
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) {
                Vector2s zone = new Vector2s(playerZone.x + x, playerZone.y + y);
                if (failed.Contains(zone) || !GeneratedZones(ZoneSystem.instance).Contains(zone) ||
                    !Locations(ZoneSystem.instance).TryGetValue(zone, out ZoneSystem.LocationInstance instance) ||
                    ConfiguredEntry(instance) == null) continue;
                ZDO proxy = findProxy(zone, instance.m_location.Hash);
                if (proxy == null) continue;
                // A zone whose interior cannot be located joins failed and is not searched again
                // until the world reloads.
                try { LocateInterior(zone, proxy, instance.m_location); }
                catch (Exception error) {
                    failed.Add(zone);
                    logger.LogError($"Dungeon entry {zone.x},{zone.y} failed; automatic checks paused until the world reloads: {error.GetBaseException()}");
                    continue;
                }
                if (!Inside(position, zone)) continue;
                Vector3 diff = proxy.GetPosition() - position;
                // Squared horizontal distance to the entrance, used only for comparison; of two
                // containing interiors, the one with the nearer entrance wins.
                float dist = diff.x * diff.x + diff.z * diff.z;
                if (dist < distance) { result = proxy; resultZone = zone; distance = dist; }
            }
            if (result == null) return;
            // Starts the entry timer on the chosen proxy; Reset later treats a non-positive timer
            // reading as never entered.
            DungeonResetTimers.Start(result);
            playerDungeons[player] = resultZone;
        }

        /// <summary>
        /// Wraps Sweep so the finally clears running whether the sweep ends normally or throws.
        /// </summary>
        private static IEnumerator Run() {
            running = true;
            try {
                IEnumerator sweep = Sweep();
                while (sweep.MoveNext()) yield return sweep.Current;
            } finally { running = false; }
        }

        private static IEnumerator Sweep() {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null ||
                ZDOMan.instance == null) yield break;
            // One configuration snapshot serves every zone in this pass.
            object config = captureConfig.Invoke(null, null);
            // Iterates a copy, so changes to the location map during the pass cannot break
            // enumeration.
            var instances = Locations(ZoneSystem.instance).ToArray();
            float started = Time.realtimeSinceStartup;
            foreach (var instance in instances) {
                if (!GeneratedZones(ZoneSystem.instance).Contains(instance.Key) ||
                    failed.Contains(instance.Key)) continue;
                // An exception marks only this zone as failed; the sweep continues with the
                // others.
                try { Reset(instance.Key, config); }
                catch (Exception error) {
                    failed.Add(instance.Key);
                    logger.LogError($"Interior reset {instance.Key.x},{instance.Key.y} failed; automatic retries paused until the world reloads: {error.GetBaseException()}");
                }
                // Yields to the next frame after about 4 ms of real time, spreading large worlds
                // over many frames.
                if (Time.realtimeSinceStartup - started >= 0.004f) {
                    yield return null;
                    started = Time.realtimeSinceStartup;
                }
            }
        }

        /// <summary>
        /// Returns a status string naming the first check that stopped it, or "reset". The checks
        /// run in this order: configuration, entrance, entry activity, due time, occupancy.
        /// </summary>
        internal static string Reset(Vector2s zone, object config = null) {
            if (!Enabled || ZNet.instance == null || !ZNet.instance.IsServer()) return "disabled";
            if (!Locations(ZoneSystem.instance).TryGetValue(zone, out ZoneSystem.LocationInstance instance) ||
                instance.m_location == null) return "no location";
            object entryValue = ConfiguredEntry(instance);
            if (entryValue == null) return "not a configured dungeon";
            ZDO proxy = findProxy(zone, instance.m_location.Hash);
            if (proxy == null) return "no entrance";
            long activity = DungeonResetTimers.Read(proxy);
            if (activity <= 0) return "not entered";
            // A direct call without a snapshot captures its own.
            config ??= captureConfig.Invoke(null, null);
            // The zone's rate multiplier is passed with the activity time and the current time to
            // the entry's due check.
            float rate = (float)rateFor.Invoke(null, new object[] { zone, config });
            if (!(bool)entryIsDue.Invoke(entryValue, new object[] { activity, Now, rate })) return "not due";
            // Bounds must be known before the occupancy check and the rebuild, because Inside
            // relies on them.
            LocateInterior(zone, proxy, instance.m_location);
            // A due reset waits while anyone is inside; occupied.Add returns true only the first
            // time, so the message is not repeated each sweep.
            if (DungeonOccupancy.ContainsPlayer(zone)) {
                if (occupied.Add(zone)) logger.LogInfo($"Interior reset {instance.m_location.m_prefabName} at {zone.x},{zone.y} is due; waiting for its occupants to leave.");
                return "occupied";
            }
            occupied.Remove(zone);
            int rebuilt = Rebuild(zone, proxy, instance.m_location);
            // After a successful rebuild this server session takes ownership of the proxy before
            // the timestamps are written.
            proxy.SetOwner(ZDOMan.GetSessionID());
            proxy.Set(ResetKey, Now);
            // Reads back ResetKey, so both keys hold the identical timestamp.
            proxy.Set("SLS_LOC_RESET", proxy.GetLong(ResetKey));
            proxy.Set("valheim.epiclootprogressionfix.dungeon-entry-timer", 0L);
            // A successful reset lifts any earlier failure mark for the zone.
            failed.Remove(zone);
            logger.LogInfo($"Interior reset {instance.m_location.m_prefabName} at {zone.x},{zone.y}: restored {rebuilt} objects; exterior preserved.");
            return "reset";
        }

        /// <summary>
        /// Before bounds are cached, any interior-height position in the same grid zone counts. For
        /// example, y 3100 inside zone (5,7) with nothing cached for (5,7) is inside.
        /// </summary>
        internal static bool Inside(Vector3 position, Vector2s zone) {
            return position.y > InteriorHeight && (!interiors.TryGetValue(zone, out Bounds interior)
                ? ZoneSystem.GetZone(position).Equals(zone) : interior.Contains(position));
        }

        /// <summary>
        /// Snaps yaw to the nearest 22.5° step: 100° gives 100/22.5 ≈ 4.44, which rounds to 4, so
        /// 90°. Pitch and roll are kept.
        /// </summary>
        private static Quaternion RegenerationRotation(ZDO proxy) {
            Vector3 euler = proxy.GetRotation().eulerAngles;
            euler.y = Mathf.Round(euler.y / 22.5f) * 22.5f;
            return Quaternion.Euler(euler);
        }

        /// <summary>
        /// Returns at once when bounds are already cached for this same proxy. The prefab asset is
        /// loaded here and released in the finally even on failure.
        /// </summary>
        internal static void LocateInterior(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location) {
            if (interiorProxies.TryGetValue(zone, out ZDOID current) && current == proxy.m_uid) return;
            location.m_prefab.Load();
            try {
                GameObject prefab = location.m_prefab.Asset;
                Location definition = prefab.GetComponent<Location>();
                DungeonGenerator generator = definition.m_generator != null
                    ? definition.m_generator : prefab.GetComponentInChildren<DungeonGenerator>(true);
                Bounds bounds;
                if (generator != null) {
                    // The generator's offset within the prefab is rotated by the snapped entrance
                    // yaw and added to the entrance position.
                    Vector3 localGenerator = prefab.transform.InverseTransformPoint(generator.transform.position);
                    Vector3 generatorPosition = proxy.GetPosition() + RegenerationRotation(proxy) * localGenerator;
                    Vector3 generatorLocal = generator.transform.localPosition;
                    bool customTransform = definition.m_useCustomInteriorTransform &&
                        definition.m_generator != null && definition.m_interiorTransform != null;
                    Vector3 zonePosition;
                    // With a custom interior transform, the generator's horizontal spot is taken
                    // from the zone origin plus local offsets, ignoring the entrance's position
                    // and rotation. Its height is the entrance y plus the interior offset.
                    if (customTransform) {
                        Vector3 interiorLocal = definition.m_interiorTransform.localPosition;
                        generatorPosition = ZoneSystem.GetZonePos(zone) + interiorLocal + generatorLocal;
                        generatorPosition.y = proxy.GetPosition().y + interiorLocal.y;
                    }
                    // The starting box is centred on the generator's grid zone, at generator
                    // height (less the generator's local y in the custom case), sized by the
                    // generator's zone size.
                    zonePosition = ZoneSystem.GetZonePos(ZoneSystem.GetZone(generatorPosition));
                    zonePosition.y = generatorPosition.y - (customTransform ? generatorLocal.y : 0f);
                    bounds = new Bounds(zonePosition, generator.m_zoneSize);
                    // Finds the saved generator ZDO by prefab hash and a position within 0.1
                    // units, searching the 3×3 zones around the entrance zone.
                    var rooms = new List<ZDO>();
                    for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++)
                        findObjects(new Vector2s(zone.x + x, zone.y + y), rooms);
                    ZDO root = rooms.FirstOrDefault(value => value.GetPrefab() ==
                        StringExtensionMethods.GetStableHashCode(generator.name) &&
                        Vector3.Distance(value.GetPosition(), generatorPosition) < 0.1f);
                    // Without the saved generator the room layout is unknown; the exception leads
                    // the caller to mark the zone failed.
                    if (root == null) throw new InvalidOperationException("The saved dungeon generator could not be located.");
                    AddRoomBounds(ref bounds, root);
                } else {
                    // Locations without a generator start from a 64×500×64 box 5000 above the
                    // entrance. It grows to cover every network object whose placed position lies
                    // above the interior height.
                    bounds = new Bounds(proxy.GetPosition() + Vector3.up * 5000f, new Vector3(64f, 500f, 64f));
                    foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true)) {
                        Vector3 viewPosition = proxy.GetPosition() + RegenerationRotation(proxy) *
                            prefab.transform.InverseTransformPoint(view.transform.position);
                        if (viewPosition.y > InteriorHeight) bounds.Encapsulate(viewPosition);
                    }
                }
                // Grows the size by 4 units per axis, 2 per face, as a margin for objects near
                // walls.
                bounds.Expand(4f);
                interiors[zone] = bounds;
                interiorProxies[zone] = proxy.m_uid;
            } finally { location.m_prefab.Release(); }
        }

        /// <summary>
        /// Parses the saved roomData: an int count, then per room an int room id, a Vector3
        /// position and a Quaternion rotation. Each room adds the eight corners of its rotated size
        /// box, its network objects and its connection points.
        /// </summary>
        private static void AddRoomBounds(ref Bounds bounds, ZDO generator) {
            if (!generator.GetByteArray("roomData".GetStableHashCode(), out byte[] data))
                throw new InvalidOperationException("The dungeon has no saved room layout.");
            using var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            int count = reader.ReadInt32();
            for (int index = 0; index < count; index++) {
                DungeonDB.RoomData room = DungeonDB.instance.GetRoom(reader.ReadInt32());
                Vector3 position = Utils.ReadVector3(reader);
                Quaternion rotation = Utils.ReadQuaternion(reader);
                // The record is read before the null check, so the stream position stays
                // consistent up to the throw.
                if (room == null) throw new InvalidOperationException("The dungeon references a missing room.");
                room.m_prefab.Load();
                try {
                    GameObject prefab = room.m_prefab.Asset;
                    Vector3 halfSize = (Vector3)prefab.GetComponent<Room>().m_size * 0.5f;
                    for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                        bounds.Encapsulate(position + rotation * Vector3.Scale(halfSize, new Vector3(x, y, z)));
                    foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true))
                        bounds.Encapsulate(position + rotation * prefab.transform.InverseTransformPoint(view.transform.position));
                    foreach (RoomConnection connection in prefab.GetComponentsInChildren<RoomConnection>(true))
                        bounds.Encapsulate(position + rotation * prefab.transform.InverseTransformPoint(connection.transform.position));
                } finally { room.m_prefab.Release(); }
            }
        }

        /// <summary>
        /// Collects objects from the 3×3 zones around the zone that are valid and inside its
        /// bounds. Each must be untagged or tagged with this zone's owner key. Distinct drops
        /// duplicates.
        /// </summary>
        private static List<ZDO> InteriorObjects(Vector2s zone) {
            var objects = new List<ZDO>();
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++)
                findObjects(new Vector2s(zone.x + x, zone.y + y), objects);
            long owner = OwnerKey(zone);
            return objects.Where(value => value != null && value.IsValid() && Inside(value.GetPosition(), zone) &&
                (value.GetLong("SLS_LOC_OWNER", long.MinValue) == long.MinValue ||
                 value.GetLong("SLS_LOC_OWNER") == owner)).Distinct().ToList();
        }

        /// <summary>
        /// Only one rebuild may run at a time, because the hooks report into the single static
        /// operation.
        /// </summary>
        private static int Rebuild(Vector2s zone, ZDO proxy, ZoneSystem.ZoneLocation location) {
            if (operation != null) throw new InvalidOperationException("A dungeon rebuild is already running.");
            var oldObjects = InteriorObjects(zone);
            // Throwing here leaves both the interior and the entrance untouched.
            if (oldObjects.Count == 0) throw new InvalidOperationException("The dungeon has no saved interior; its entrance was left unchanged.");
            var preserved = oldObjects.Where(Preserve).ToList();
            var state = new Operation { Zone = zone, Entrance = proxy.GetPosition() };
            var temporary = new List<GameObject>();
            // Spawning changes the shared prefab's transforms and the global random state; both
            // are saved here and restored in the finally.
            UnityEngine.Random.State oldRandom = UnityEngine.Random.state;
            location.m_prefab.Load();
            GameObject prefab = location.m_prefab.Asset;
            Vector3 position = prefab.transform.position;
            Quaternion rotation = prefab.transform.rotation;
            var definition = prefab.GetComponent<Location>();
            Transform interior = definition.m_interiorTransform;
            DungeonGenerator originalGenerator = definition.m_generator;
            Vector3 interiorLocal = interior != null ? interior.localPosition : Vector3.zero;
            Quaternion interiorRotation = interior != null ? interior.localRotation : Quaternion.identity;
            Vector3 generatorLocal = originalGenerator != null ? originalGenerator.transform.localPosition : Vector3.zero;
            bool success = false;
            try {
                operation = state;
                // Mixes the zone coordinates into the world seed, so a zone gets the same seed on
                // each rebuild; VerifyRooms depends on that reproducing the saved layout.
                int seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;
                Spawn(ZoneSystem.instance, location, seed, state.Entrance,
                    RegenerationRotation(proxy), ZoneSystem.SpawnMode.Ghost, temporary, false);
                if (state.Created.Count == 0) throw new InvalidOperationException("Dungeon generation produced no interior.");
                // Any new object outside the computed bounds aborts the rebuild before old objects
                // are touched.
                ZDO crossed = state.Created.FirstOrDefault(zdo => !Inside(zdo.GetPosition(), zone));
                if (crossed != null) throw new InvalidOperationException($"Dungeon generation crossed its interior boundary: {ZNetScene.instance.GetPrefab(crossed.GetPrefab())?.name} at {crossed.GetPosition()}, bounds {interiors[zone]}.");
                VerifyRooms(oldObjects, state.Created);
                foreach (ZDO fresh in state.Created.ToArray()) {
                    // Drops a fresh object that duplicates a preserved one of the same prefab
                    // within 0.05 units (a squared distance of 0.0025).
                    if (preserved.Any(saved => saved.GetPrefab() == fresh.GetPrefab() &&
                        (saved.GetPosition() - fresh.GetPosition()).sqrMagnitude < 0.0025f)) {
                        destroy(fresh);
                        state.Created.Remove(fresh);
                    }
                }
                // Old objects are destroyed only after every check has passed, so a failure leaves
                // the existing interior in place.
                foreach (ZDO old in oldObjects) if (!preserved.Contains(old)) destroy(old);
                success = true;
                return state.Created.Count;
            } finally {
                operation = null;
                // Ends ghost initialisation. Each recorded view is detached from its ZDO before
                // its GameObject is destroyed, and the temporary spawned objects are destroyed as
                // well.
                ZNetView.FinishGhostInit();
                foreach (ZNetView view in state.Views)
                    if (view != null) { view.ResetZDO(); UnityEngine.Object.DestroyImmediate(view.gameObject); }
                foreach (GameObject value in temporary)
                    if (value != null) UnityEngine.Object.DestroyImmediate(value);
                // On failure, the partly built interior's ZDOs are destroyed, leaving only the old
                // objects.
                if (!success) {
                    foreach (ZDO created in state.Created)
                        if (created.IsValid()) destroy(created);
                }
                prefab.transform.SetPositionAndRotation(position, rotation);
                if (interior != null) { interior.localPosition = interiorLocal; interior.localRotation = interiorRotation; }
                if (originalGenerator != null) originalGenerator.transform.localPosition = generatorLocal;
                // Resets the random spawn and random object components on the shared prefab that
                // the spawn may have changed.
                foreach (RandomSpawn spawn in prefab.GetComponentsInChildren<RandomSpawn>(true)) spawn.Reset();
                foreach (RandomObject random in prefab.GetComponentsInChildren<RandomObject>(true)) random.Reset();
                location.m_prefab.Release();
                UnityEngine.Random.state = oldRandom;
            }
        }

        /// <summary>
        /// Keeps players, tombstones, dropped items, objects with a nonzero creator value and tamed
        /// objects. An unregistered prefab throws and aborts the rebuild before anything is
        /// destroyed.
        /// </summary>
        private static bool Preserve(ZDO zdo) {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null) throw new InvalidOperationException("An interior object has no registered prefab.");
            if (prefab.GetComponent<Player>() != null || prefab.GetComponent<TombStone>() != null ||
                prefab.GetComponent<ItemDrop>() != null) return true;
            return zdo.GetLong("creator") != 0 || zdo.GetBool("tamed");
        }

        private static IEnumerable<CodeInstruction> FilterExteriorSpawns(
                IEnumerable<CodeInstruction> instructions) {
            // Replaces the activeSelf check in SpawnLocation with SpawnInteriorView; the helper is
            // given a count of 1 and an error message for any other count.
            return Transpilers.CallInstead(instructions,
                x => x.Calls(AccessTools.PropertyGetter(typeof(GameObject), "activeSelf")),
                AccessTools.Method(typeof(DungeonInteriors), nameof(SpawnInteriorView)), 1,
                "Valheim's location spawn loop changed; expected one network-object filter.");
        }

        /// <summary>
        /// Outside a rebuild this behaves exactly like activeSelf. During one, an object spawns
        /// only if its prefab y plus the entrance y exceeds the interior height. With the entrance
        /// at y 40, local y 5000 gives 5040 and spawns; local y 2 gives 42 and is skipped.
        /// </summary>
        private static bool SpawnInteriorView(GameObject prefab) {
            return prefab.activeSelf && (operation == null ||
                prefab.transform.position.y + operation.Entrance.y > InteriorHeight);
        }

        /// <summary>
        /// Returning false during a rebuild skips CreateLocationProxy, so the existing entrance
        /// proxy stays the only one.
        /// </summary>
        private static bool KeepEntrance() {
            return operation == null;
        }

        /// <summary>
        /// Packs x into the high 32 bits and y into the low 32, both as unsigned so a negative y
        /// cannot sign-extend over x. Zone (1,-1) gives 0x00000001FFFFFFFF.
        /// </summary>
        private static long OwnerKey(Vector2s zone) {
            return ((long)(uint)zone.x << 32) | (uint)zone.y;
        }

        /// <summary>
        /// Tags each ZDO created during a rebuild with the zone's owner key so InteriorObjects
        /// recognises it later, and records it for counting and rollback.
        /// </summary>
        private static void RecordCreated(ZDO __result) {
            if (operation == null || __result == null) return;
            __result.Set("SLS_LOC_OWNER", OwnerKey(operation.Zone));
            operation.Created.Add(__result);
        }

        /// <summary>
        /// Records views that wake with a ZDO during a rebuild so the finally in Rebuild can
        /// destroy them.
        /// </summary>
        private static void RecordView(ZNetView __instance) {
            if (operation != null && __instance.GetZDO() != null) operation.Views.Add(__instance);
        }

        /// <summary>
        /// Each old object carrying roomData must have a fresh counterpart of the same prefab
        /// within 0.05 units with a matching layout. Otherwise it throws, and Rebuild rolls back.
        /// </summary>
        private static void VerifyRooms(List<ZDO> old, List<ZDO> fresh) {
            int key = "roomData".GetStableHashCode();
            foreach (ZDO saved in old) if (saved.GetByteArray(key, out byte[] beforeData)) {
                ZDO match = fresh.FirstOrDefault(zdo => zdo.GetPrefab() == saved.GetPrefab() &&
                    (zdo.GetPosition() - saved.GetPosition()).sqrMagnitude < 0.0025f);
                if (match == null || !match.GetByteArray(key, out byte[] afterData) ||
                    !SameRooms(beforeData, afterData))
                    throw new InvalidOperationException("The regenerated room layout differs from the saved dungeon; the existing interior was retained.");
            }
        }

        /// <summary>
        /// Layouts match when the room counts and ids are equal, positions lie within 0.01 units,
        /// rotations lie within 0.01 degrees, and both streams are fully read, so trailing bytes
        /// count as a difference.
        /// </summary>
        internal static bool SameRooms(byte[] before, byte[] after) {
            using var oldData = new System.IO.BinaryReader(new System.IO.MemoryStream(before));
            using var newData = new System.IO.BinaryReader(new System.IO.MemoryStream(after));
            int count = oldData.ReadInt32();
            if (count != newData.ReadInt32()) return false;
            for (int index = 0; index < count; index++) {
                if (oldData.ReadInt32() != newData.ReadInt32() ||
                    Vector3.Distance(Utils.ReadVector3(oldData), Utils.ReadVector3(newData)) > 0.01f ||
                    Quaternion.Angle(Utils.ReadQuaternion(oldData), Utils.ReadQuaternion(newData)) > 0.01f) return false;
            }
            return oldData.BaseStream.Position == before.Length && newData.BaseStream.Position == after.Length;
        }

        /// <summary>
        /// Zone keys and proxy ids belong to the world just closed, so every cache, the failure
        /// marks and the sweep throttle start fresh for the next world.
        /// </summary>
        private static void ClearWorld() {
            occupied.Clear(); failed.Clear(); interiors.Clear();
            interiorProxies.Clear(); playerDungeons.Clear();
            running = false; nextSweep = 0;
            DungeonOccupancy.Clear();
        }
    }
}
