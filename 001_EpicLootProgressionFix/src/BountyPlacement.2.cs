/*
 * Replaces EpicLoot's bounty acceptance with a coroutine that collects positions to stay clear of,
 * picks a point from EpicLoot's world biome index, records the bounty in the adventure save data
 * and spawns it. Initialize binds EpicLoot's private index and search members through reflection,
 * then patches AcceptBounty and ZNet.OnNewConnection. A host reads open spots straight from its
 * own objects. A client sends a numbered request to the host and polls the shared replies table
 * each frame until Receive fills that entry or the wait ends. The static delegates are only set by
 * Initialize, so it must run before any bounty is accepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Places accepted EpicLoot bounties from EpicLoot's world biome index, keeping each new bounty
    // at least the configured spacing away from every open bounty and treasure spot that the player
    // and the host know of.  The clear cells of the biome's band are tried in random order; failing
    // that, a clear cell whose zone need not agree with the biome, then the suitable cell farthest
    // from the others.  If none is found, EpicLoot's own search places the bounty.
    internal static class BountyPlacement
    {
        /// <summary>
        /// Real-time seconds a client waits for the host's list of spots before it places the
        /// bounty with only its own.
        /// </summary>
        private const float ReplySeconds = 10f;
        /// <summary>
        /// Unscaled seconds Pick waits while the index reports Building before it gives up on the
        /// index.
        /// </summary>
        private const float IndexSeconds = 30f;
        private const int ChecksPerFrame = 64;  // Candidate checks before yielding to the caller.
        private const int CellsPerFrame = 512;  // Cells measured before yielding while ranking.
        /// <summary>
        /// Host and client must use the same names; the request carries an int id and the reply
        /// echoes that id with a package of spots.
        /// </summary>
        private const string RequestRpc = "valheim.epiclootprogressionfix.bounty-spots";
        private const string ReplyRpc = "valheim.epiclootprogressionfix.bounty-spots-reply";

        /// <summary>
        /// Read on every use, so a changed config value applies to the next placement.
        /// </summary>
        internal static float Spacing => Plugin.BountySpacing.Value;

        // Hashes of EpicLoot's bounty spawn controller, its treasure chest and the chest's biome key.
        private static readonly int SpawnerPrefab = StringExtensionMethods.GetStableHashCode("EL_SpawnController");
        private static readonly int ChestPrefab = StringExtensionMethods.GetStableHashCode("loot_chest_stone");
        private static readonly int ChestBiomeKey = StringExtensionMethods.GetStableHashCode("TreasureMapChest.Biome");
        /// <summary>
        /// Field reference to ZDOMan's private table of every object the host holds, which
        /// WorldSpots scans in full.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        /// <summary>
        /// Incremented for each request so that every request this client sends has a distinct id.
        /// </summary>
        private static int lastRequest;
        /// <summary>
        /// Maps a request id to null while its reply is awaited and to the received spots once
        /// Receive has stored them.
        /// </summary>
        private static readonly Dictionary<int, List<Vector2>> replies = new Dictionary<int, List<Vector2>>();
        /// <summary>
        /// Prefab hashes of every scene prefab with a Character component, built on the first
        /// WorldSpots call and reused after that.
        /// </summary>
        private static HashSet<int> creatures;

        private static ManualLogSource log;
        private static Action ensureBuilt;
        private static Func<object> indexState;
        private static Func<float> cellSize;
        private static Func<IDictionary> buckets;
        private static AccessTools.FieldRef<object, float[]> radii;
        private static AccessTools.FieldRef<object, float[]> eastings;
        private static AccessTools.FieldRef<object, float[]> northings;
        private static CandidateCheck check;
        private static BandLookup band;
        private static Func<Heightmap.Biome, AdventureSaveData, Action<bool, Vector3>, IEnumerator> epicLootSearch;
        private static Action<BountyInfo, Vector3, Vector3> spawn;

        /// <summary>
        /// Binds every reflected member before it patches anything, so a missing index member
        /// throws here and leaves AcceptBounty unpatched.
        /// </summary>
        internal static void Initialize(Harmony harmony, ManualLogSource logger)
        {
            log = logger;
            var world = typeof(BountyInfo).Assembly;
            var index = world.GetType("EpicLoot.Adventure.WorldBiomeIndex", true);
            var messenger = world.GetType("EpicLoot.Adventure.Feature.BountyLocationEarlyCache", true);
            var bucket = AccessTools.Inner(index, "BiomeBucket");
            var state = AccessTools.PropertyGetter(index, "State");
            var size = AccessTools.PropertyGetter(index, "CellSize");
            var all = AccessTools.Field(index, "Buckets");
            if (state == null || size == null || all == null || bucket == null)
            {
                throw new InvalidOperationException("EpicLoot's world biome index changed.");
            }
            // The index state is kept as an object and compared later by its ToString name, so its
            // enum type never has to be known here.
            indexState = (Func<object>)(() => state.Invoke(null, null));
            cellSize = (Func<float>)(() => (float)size.Invoke(null, null));
            buckets = (Func<IDictionary>)(() => (IDictionary)all.GetValue(null));
            // Radius, X and Z are parallel arrays, where entry i describes one cell; Pick's binary
            // searches rely on Radius being sorted in ascending order.
            radii = AccessTools.FieldRefAccess<float[]>(bucket, "Radius");
            eastings = AccessTools.FieldRefAccess<float[]>(bucket, "X");
            northings = AccessTools.FieldRefAccess<float[]>(bucket, "Z");
            ensureBuilt = AccessTools.MethodDelegate<Action>(AccessTools.Method(index, "EnsureBuilt"));
            check = AccessTools.MethodDelegate<CandidateCheck>(
                AccessTools.Method(index, "TryCandidate"));
            band = AccessTools.MethodDelegate<BandLookup>(AccessTools.Method(messenger, "GetRadiusBand"));
            epicLootSearch = AccessTools.MethodDelegate<Func<Heightmap.Biome, AdventureSaveData, Action<bool, Vector3>, IEnumerator>>(
                AccessTools.Method(messenger, "TryGetBiomePoint"));
            spawn = AccessTools.MethodDelegate<Action<BountyInfo, Vector3, Vector3>>(
                AccessTools.Method(typeof(BountiesAdventureFeature), "SpawnBountyInitilizer"));

            harmony.Patch(AccessTools.Method(typeof(BountiesAdventureFeature), "AcceptBounty"),
                prefix: new HarmonyMethod(typeof(BountyPlacement), nameof(Accept)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(BountyPlacement), nameof(Register)));
        }

        /// <summary>
        /// Returning false skips EpicLoot's AcceptBounty, and __result hands the caller the Place
        /// coroutine in its place.
        /// </summary>
        private static bool Accept(Player player, BountyInfo bounty, Action<bool, Vector3> callback, ref IEnumerator __result)
        {
            __result = Place(player, bounty, callback);
            return false;
        }

        // Replaces EpicLoot's acceptance:  finds a spot clear of the open ones, records the bounty
        // in the save data and spawns it.
        private static IEnumerator Place(Player player, BountyInfo bounty, Action<bool, Vector3> callback)
        {
            // The message appears first because the search below can run over many frames.
            player.Message(MessageHud.MessageType.Center, "$mod_epicloot_bounties_locatingmsg");
            var saveData = player.GetAdventureSaveData();

            var spots = new List<Vector2>();
            // When this runs as a Unity coroutine, yielding the nested enumerator runs
            // CollectSpots to completion before the next line.
            yield return CollectSpots(saveData, spots);

            bool found = false;
            Vector3 point = Vector3.zero;
            // Pick reports through the callback, so the captured locals hold its result once the
            // yield returns.
            yield return Pick(bounty.Biome, spots, (success, chosen) => { found = success; point = chosen; });

            if (!found)
            {
                // EpicLoot's own search runs instead, without the clearance.
                log.LogWarning($"No suitable {bounty.Biome} spot in its band; EpicLoot places this " +
                    "bounty without keeping it clear of others.");
                // The fallback search reports through the same callback and overwrites found and
                // point.
                yield return epicLootSearch(bounty.Biome, saveData,
                    (success, chosen) => { found = success; point = chosen; });
            }

            if (found)
            {
                // When the save data refuses the bounty, nothing is counted, saved or spawned, and
                // the caller is told that it failed.
                if (!saveData.AcceptedBounty(bounty, point, Vector3.zero))
                {
                    log.LogWarning($"Save data refused bounty {bounty.ID} ({bounty.Biome}, " +
                        $"state={bounty.State}); nothing was spawned.");
                    callback?.Invoke(false, point);
                    yield break;
                }
                // The started count only grows once the bounty is accepted, and the save is
                // written before the spawn.
                saveData.NumberOfTreasureMapsOrBountiesStarted++;
                player.SaveAdventureSaveData();
                spawn(bounty, point, Vector3.zero);
            }
            // Also reached when neither search found a point, and then it reports false with
            // Vector3.zero.
            callback?.Invoke(found, point);
        }

        // Everything a placement must keep clear of:  the player's own bounties in progress and
        // purchased treasure maps, and on a client whatever the host reports.
        private static IEnumerator CollectSpots(AdventureSaveData saveData, List<Vector2> spots)
        {
            // Only bounties in progress and purchased maps count; each gives its position plus its
            // minimap circle offset, flattened to x and z.
            foreach (var other in saveData.Bounties)
            {
                if (other.State == BountyState.InProgress)
                {
                    spots.Add(Flat((Vector3)other.Position + (Vector3)other.MinimapCircleOffset));
                }
            }
            foreach (var map in saveData.TreasureMaps)
            {
                if (map.State == TreasureMapState.Purchased)
                {
                    spots.Add(Flat((Vector3)map.Position + (Vector3)map.MinimapCircleOffset));
                }
            }
            // The host's own objects are complete, so no request is sent.
            if (ZNet.instance.IsServer())
            {
                spots.AddRange(WorldSpots());
                yield break;
            }

            var server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                log.LogWarning("Not connected to a server; this bounty keeps clear of the player's " +
                    "own bounties and treasure only.");
                yield break;
            }
            // The id is entered as null before the request goes out, so that Receive accepts the
            // reply even if it arrives quickly.
            int id = ++lastRequest;
            replies[id] = null;
            server.m_rpc.Invoke(RequestRpc, id);

            // Real time since startup keeps the wait independent of the game's time scale.
            float deadline = Time.realtimeSinceStartup + ReplySeconds;
            while (replies[id] == null && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            var answer = replies[id];
            // The entry is removed on both success and timeout, so a late reply finds no entry and
            // Receive drops it.
            replies.Remove(id);
            if (answer == null)
            {
                log.LogWarning($"The server did not report open bounties and treasure within {ReplySeconds:0} " +
                    "seconds; this bounty keeps clear of the player's own only.");
                yield break;
            }
            spots.AddRange(answer);
        }

        // Every bounty spawn controller, treasure chest and bounty creature in the host's world,
        // with each bounty's own spot once.
        private static List<Vector2> WorldSpots()
        {
            // Timed only for the log line below.
            var watch = Stopwatch.StartNew();
            creatures ??= new HashSet<int>(
                ZNetScene.instance.m_prefabs.Where(prefab => prefab.GetComponent<Character>())
                    .Select(prefab => prefab.name.GetStableHashCode()));
            var spots = new List<Vector2>();
            var counted = new HashSet<string>();
            foreach (var zdo in Objects(ZDOMan.instance).Values)
            {
                int prefab = zdo.GetPrefab();
                // && binds tighter than ||, so every spawn controller counts, but a stone chest
                // counts only when its biome string is not empty.
                if (prefab == SpawnerPrefab || prefab == ChestPrefab && zdo.GetString(ChestBiomeKey, "").Length > 0)
                {
                    spots.Add(Flat(zdo.GetPosition()));
                    continue;
                }
                // Characters that carry no bounty id are skipped.
                if (!creatures.Contains(prefab) || zdo.GetString(BountyCreature.IdKey, "").Length == 0)
                {
                    continue;
                }
                spots.Add(Flat(zdo.GetPosition()));
                // Every bounty creature adds its own position. counted.Add is false for an id
                // already seen, so the bounty's recorded spot is read once per id; an id whose
                // read fails stays counted and is not read again.
                if (counted.Add(zdo.GetString(BountyCreature.IdKey, "")) && TryReadSpot(zdo, out var spot))
                {
                    spots.Add(spot);
                }
            }
            log.LogInfo($"Reported {spots.Count} open bounty and treasure spots in {watch.ElapsedMilliseconds} ms.");
            return spots;
        }

        /// <summary>
        /// Gives the spot as the bounty's position plus its minimap circle offset, the same way
        /// CollectSpots does.
        /// </summary>
        private static bool TryReadSpot(ZDO zdo, out Vector2 spot)
        {
            spot = Vector2.zero;
            if (!BountyCreature.TryRead(zdo, out var bounty))
            {
                return false;
            }
            spot = Flat((Vector3)bounty.Position + (Vector3)bounty.MinimapCircleOffset);
            return true;
        }

        /// <summary>
        /// These signatures must match EpicLoot's methods exactly for MethodDelegate to bind to
        /// them.
        /// </summary>
        private delegate void BandLookup(Heightmap.Biome biome, out float min, out float max);
        private delegate bool CandidateCheck(Heightmap.Biome biome, Vector2 candidate, float minRadius,
            float maxRadius, bool requireBand, bool requireZoneAgreement, ref int candidatesTried,
            out Vector3 point);

        private static IEnumerator Pick(Heightmap.Biome biome, List<Vector2> spots, Action<bool, Vector3> onComplete)
        {
            // Asks the index to build, then waits frame by frame while it reports Building, for at
            // most IndexSeconds.
            ensureBuilt();
            float deadline = Time.unscaledTime + IndexSeconds;
            while (indexState().ToString() == "Building" && Time.unscaledTime < deadline)
            {
                yield return null;
            }
            var state = indexState().ToString();
            // Only the Ready state yields the table, and a biome that has no bucket there ends the
            // search with false.
            var table = state == "Ready" ? buckets() : null;
            var found = table != null && table.Contains(biome) ? (object)table[biome] : null;
            if (found == null)
            {
                // The index is not ready or holds no cells of this biome.
                onComplete(false, Vector3.zero);
                yield break;
            }

            // The band gives the allowed distance from the world center for this biome.
            band(biome, out float min, out float max);
            var radii = BountyPlacement.radii(found);
            var xs = eastings(found);
            var zs = northings(found);

            // Measure each band cell's clearance from the open spots.
            int first = LowerBound(radii, min);
            int count = UpperBound(radii, max) - first;
            var clearance = new float[Math.Max(count, 0)];
            var clear = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // Yields after every 512 cells, but never before the first one.
                if (i > 0 && i % CellsPerFrame == 0)
                {
                    yield return null;
                }
                clearance[i] = Clearance(new Vector2(xs[first + i], zs[first + i]), spots);
                if (clearance[i] >= Spacing)
                {
                    clear.Add(i);
                }
            }
            // Try the clear cells in random order.
            for (int remaining = clear.Count - 1; remaining > 0; remaining--)
            {
                int draw = UnityEngine.Random.Range(0, remaining + 1);
                (clear[remaining], clear[draw]) = (clear[draw], clear[remaining]);
            }

            // One counter serves both loops, so the yield rhythm carries on into the farthest-cell
            // pass.
            int checks = 0;
            int mixed = -1;
            foreach (int i in clear)
            {
                // Yields on the 64th, 128th and later checks, before the check is made.
                if (++checks % ChecksPerFrame == 0)
                {
                    yield return null;
                }
                var cell = new Vector2(xs[first + i], zs[first + i]);
                // The first pass asks for zone agreement, and Refine may then move the point
                // within the cell.
                if (Suitable(biome, cell, min, max, true, out var center))
                {
                    var placed = Refine(biome, cell, center, min, max, true, spots);
                    log.LogInfo($"Placed a {biome} bounty at ({placed.x:0}, {placed.z:0}), {Flat(placed).magnitude:0} " +
                        $"m from the world center and {Describe(Clearance(Flat(placed), spots))} from the nearest of " +
                        $"{spots.Count} open bounty and treasure spots; {clear.Count} of {count} band cells were clear.");
                    onComplete(true, placed);
                    yield break;
                }
                // Keeps only the first clear cell that passes without zone agreement; its point is
                // found again below.
                if (mixed < 0 && Suitable(biome, cell, min, max, false, out _))
                {
                    mixed = i;
                }
            }
            if (mixed >= 0)
            {
                // A clear cell whose zone need not agree with the biome.
                var cell = new Vector2(xs[first + mixed], zs[first + mixed]);
                // Only the index was kept, so the check runs again to get the cell's point.
                Suitable(biome, cell, min, max, false, out var random);
                var placed = Refine(biome, cell, random, min, max, false, spots);
                log.LogInfo($"Placed a {biome} bounty at ({placed.x:0}, {placed.z:0}) in a mixed-biome zone, " +
                    $"{Describe(Clearance(Flat(placed), spots))} from the nearest open spot.");
                onComplete(true, placed);
                yield break;
            }

            // Array.Sort orders the indices by negated clearance, so the widest clearance comes
            // first: clearances {50, 300, 120} give the order {1, 2, 0}; ties have no fixed order.
            int[] order = Enumerable.Range(0, count).ToArray();
            Array.Sort(clearance.Select(value => -value).ToArray(), order);
            foreach (int i in order)
            {
                if (++checks % ChecksPerFrame == 0)
                {
                    yield return null;
                }
                if (Suitable(biome, new Vector2(xs[first + i], zs[first + i]), min, max, false, out var farthest))
                {
                    log.LogWarning($"No suitable {biome} cell in the {min:0}-{max:0} m band is {Spacing:0} m " +
                        $"from all {spots.Count} open bounty and treasure spots; placed this bounty at " +
                        $"({farthest.x:0}, {farthest.z:0}), the farthest, {clearance[i]:0} m from the nearest.");
                    onComplete(true, farthest);
                    yield break;
                }
            }
            // Reached when no cell in the band passes even the check without zone agreement, or
            // the band holds no cells.
            onComplete(false, Vector3.zero);
        }

        // Tries a few random points within the cell that keep the clearance; otherwise the cell's
        // own point stands.
        private static Vector3 Refine(Heightmap.Biome biome, Vector2 cell, Vector3 center, float min, float max,
            bool ownZone, List<Vector2> spots)
        {
            // Each attempt draws a point within half a cell size of the cell's point and keeps it
            // only if it has both the spacing and passes the check.
            float half = cellSize() * 0.5f;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                var point = cell + UnityEngine.Random.insideUnitCircle * half;
                if (Clearance(point, spots) >= Spacing &&
                    Suitable(biome, point, min, max, ownZone, out var refined))
                {
                    return refined;
                }
            }
            return center;
        }

        private static bool Suitable(Heightmap.Biome biome, Vector2 candidate, float min, float max,
            bool ownZone, out Vector3 point)
        {
            // The tried counter starts fresh on each call and is thrown away; the band is always
            // required.
            int tried = 0;
            return check(biome, candidate, min, max, requireBand: true, ownZone, ref tried, out point);
        }

        // Distance to the nearest spot; infinite when there are none.
        private static float Clearance(Vector2 point, List<Vector2> spots)
        {
            // Compares squared distances and takes one square root at the end; with no spots it
            // stays infinite, and the root of infinity is infinity.
            float shortest = float.PositiveInfinity;
            foreach (var spot in spots)
            {
                shortest = Math.Min(shortest, (spot - point).sqrMagnitude);
            }
            return Mathf.Sqrt(shortest);
        }

        private static string Describe(float clearance)
        {
            // Infinite clearance means there were no spots to measure from.
            return float.IsPositiveInfinity(clearance) ? "any distance" : $"{clearance:0} m";
        }

        private static Vector2 Flat(Vector3 position)
        {
            return new Vector2(position.x, position.z);
        }

        /// <summary>
        /// Returns the first index whose value is at least value, or the length when there is none.
        /// </summary>
        private static int LowerBound(float[] sorted, float value)
        {
            int low = 0, high = sorted.Length;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (sorted[middle] < value) low = middle + 1; else high = middle;
            }
            return low;
        }

        /// <summary>
        /// Returns the first index whose value is greater than value, so UpperBound minus
        /// LowerBound counts the entries in [min, max].
        /// </summary>
        private static int UpperBound(float[] sorted, float value)
        {
            int low = 0, high = sorted.Length;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (sorted[middle] <= value) low = middle + 1; else high = middle;
            }
            return low;
        }

        // The host answers requests for its open spots; clients take the replies.
        private static void Register(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<int>(RequestRpc, (rpc, id) =>
                    rpc.Invoke(ReplyRpc, id, Pack(WorldSpots())));
            }
            else
            {
                peer.m_rpc.Register<int, ZPackage>(ReplyRpc, Receive);
            }
        }

        // Replies nobody is waiting for — an expired request, a duplicate, a second host — are ignored.
        private static void Receive(ZRpc rpc, int id, ZPackage package)
        {
            // A missing entry means the request has expired, and a non-null entry means it was
            // already answered.
            if (!replies.TryGetValue(id, out var waiting) || waiting != null)
            {
                return;
            }
            // Read in the order Pack writes: a count, then x and y for each spot.
            int count = package.ReadInt();
            var spots = new List<Vector2>(count);
            for (int i = 0; i < count; i++)
            {
                spots.Add(new Vector2(package.ReadSingle(), package.ReadSingle()));
            }
            replies[id] = spots;
        }

        /// <summary>
        /// The y written is the world z, as Flat produced it.
        /// </summary>
        private static ZPackage Pack(List<Vector2> spots)
        {
            var package = new ZPackage();
            package.Write(spots.Count);
            foreach (var spot in spots)
            {
                package.Write(spot.x);
                package.Write(spot.y);
            }
            return package;
        }
    }
}
