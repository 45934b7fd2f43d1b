/*
 * Keeps each newly accepted bounty and each bought treasure chest a configured distance from every
 * open one. Harmony prefixes replace EpicLoot's accept and purchase coroutines with Place and
 * PlaceTreasure. These first gather open spots through CollectSpots, which reads the save data and
 * asks the server for its world walk, then choose a cell from EpicLoot's biome index in Pick,
 * measuring distances with SpotIndex. When nothing fits they fall back to EpicLoot's own search.
 * The server caches one walk per ZNet instance in known, adds recent placements from placed,
 * refreshes the walk in a time-sliced coroutine and answers clients over RPCs registered per
 * connection. Initialize must run before any of this, because it sets the logger and every
 * reflected delegate.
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
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// All state is static and shared by every placement in the process. Each world-bound field is
    /// compared with ZNet.instance before use instead of being reset.
    /// </summary>
    internal static class BountyPlacement
    {
        /// <summary>
        /// Buckets spots into square 256 m cells over the block of cells they occupy. A
        /// nearest-spot query then scans outward from the query's cell in square rings instead of
        /// testing every spot.
        /// </summary>
        private sealed class SpotIndex
        {
            private const double Size = 256d;
            /// <summary>
            /// Above this many cells in the occupied block no grid is built, and every query
            /// compares all spots. For example, spots 300 cells apart east-west and 300 cells apart
            /// north-south give a block of 90,601 cells.
            /// </summary>
            private const int MostCells = 65536;

            /// <summary>
            /// The list is held by reference and used by the brute-force path, so it must not
            /// change while the index is in use.
            /// </summary>
            private readonly List<Vector2> spots;
            /// <summary>
            /// Row-major, with one slot per cell of the occupied block. A slot stays null when no
            /// spot falls in it, and the whole array stays null when the index is empty or too
            /// large.
            /// </summary>
            private readonly List<Vector2>[] cells;
            /// <summary>
            /// Inclusive cell bounds of the occupied block; all are zero when there are no spots.
            /// </summary>
            private readonly int left;
            private readonly int bottom;
            private readonly int right;
            private readonly int top;

            internal SpotIndex(List<Vector2> spots)
            {
                this.spots = spots;
                // With no spots, cells stays null and Clearance reports infinity.
                if (spots.Count == 0) return;

                left = bottom = int.MaxValue;
                right = top = int.MinValue;
                foreach (var spot in spots)
                {
                    var column = Cell(spot.x);
                    var row = Cell(spot.y);
                    left = Math.Min(left, column);
                    right = Math.Max(right, column);
                    bottom = Math.Min(bottom, row);
                    top = Math.Max(top, row);
                }
                // Counted as long so that a block spanning distant cells cannot overflow int
                // before the size check.
                var columns = (long)right - left + 1;
                var rows = (long)top - bottom + 1;
                if (columns * rows > MostCells) return;

                cells = new List<Vector2>[columns * rows];
                foreach (var spot in spots)
                {
                    var index = At(Cell(spot.x), Cell(spot.y));
                    (cells[index] ?? (cells[index] = new List<Vector2>())).Add(spot);
                }
            }

            /// <summary>
            /// Floor rather than truncation keeps negative coordinates in their own cell: -10 m
            /// gives cell -1 and 300 m gives cell 1.
            /// </summary>
            private static int Cell(float coordinate) =>
                (int)Math.Floor(coordinate / Size);

            /// <summary>
            /// Example: with left -2 and right 1 the block is 4 cells wide, so column 0 in the row
            /// above bottom is index 1 * 4 + 2 = 6. The result is valid only for cells inside the
            /// block.
            /// </summary>
            private int At(int column, int row) =>
                (row - bottom) * (right - left + 1) + (column - left);

            // Distance to the nearest spot, in metres; infinite when there is none.
            internal float Clearance(Vector2 point)
            {
                // Squared distances are compared, and the root is taken once at the end; infinity
                // survives an empty index.
                var squared = float.PositiveInfinity;
                if (cells == null || CompareAll)
                {
                    foreach (var spot in spots) squared = Math.Min(squared, (spot - point).sqrMagnitude);
                    return Mathf.Sqrt(squared);
                }

                var column = Cell(point.x);
                var row = Cell(point.y);
                // Rings outside the occupied block are empty, so it is never
                // scanned. It can start beyond the candidate's own cell.
                var first = Math.Max(Math.Max(left - column, column - right), Math.Max(bottom - row, row - top));
                // first is the Chebyshev ring distance from the point's cell to the nearest edge
                // of the block, and last is the distance to its farthest edge. Example: a point in
                // column 10 with the block spanning columns 0 to 4 on the same row gives first 6
                // and last 10.
                var last = Math.Max(Math.Max(column - left, right - column), Math.Max(row - bottom, top - row));
                // Ring 0 is the point's own cell; ring n is the square border n cells out.
                for (var ring = Math.Max(first, 0); ring <= last; ring++)
                {
                    // A point outside a cell is at least ring - 1 cells away.
                    var plane = (ring - 1) * Size - 1;
                    // Example: at ring 3 the plane is 511 m, so once a spot closer than 511 m has
                    // been found no farther ring is visited. Rings 0 and 1 give no positive plane
                    // and are always scanned.
                    if (plane > 0 && squared < plane * plane) break;

                    // Rows and columns are clipped to the block, so At never indexes outside it.
                    for (var r = Math.Max(row - ring, bottom); r <= Math.Min(row + ring, top); r++)
                    {
                        var edge = r == row - ring || r == row + ring;
                        for (var c = Math.Max(column - ring, left); c <= Math.Min(column + ring, right); c++)
                        {
                            // Interior cells were visited by earlier rings. Jumping to column +
                            // ring - 1 lets the loop's increment land on the right edge, and this
                            // also works when a clipped start lies inside the row.
                            if (!edge && c != column - ring && c != column + ring)
                            {
                                // A ring's middle rows add no cell of their own.
                                if (c > column - ring) c = column + ring - 1;
                                continue;
                            }
                            var bucket = cells[At(c, r)];
                            if (bucket == null) continue;
                            foreach (var spot in bucket) squared = Math.Min(squared, (spot - point).sqrMagnitude);
                        }
                    }
                }
                return Mathf.Sqrt(squared);
            }
        }

        /// <summary>
        /// Read from configuration on every use, so a changed value applies to the next placement.
        /// </summary>
        internal static float Spacing => Plugin.BountySpacing.Value;

        /// <summary>
        /// Real-time seconds a client waits for the server's list before placing with its own spots
        /// only.
        /// </summary>
        private const float ReplySeconds = 10f;
        /// <summary>
        /// Unscaled seconds Pick waits for EpicLoot's biome index to leave its Building state.
        /// </summary>
        private const float IndexSeconds = 30f;
        /// <summary>
        /// Pick yields a frame after every 64 suitability checks and after every 512 clearance
        /// measurements.
        /// </summary>
        private const int ChecksPerFrame = 64;
        private const int CellsPerFrame = 512;
        /// <summary>
        /// In the last fallback, cells with at least half the best clearance are eligible; a best
        /// of 800 m admits any suitable cell at least 400 m clear.
        /// </summary>
        private const float FallbackShare = 0.5f;
        /// <summary>
        /// Millisecond budget per frame for the server's world walk.
        /// </summary>
        private const long ScanMillisecondsPerFrame = 10;
        /// <summary>
        /// A completed walk drops placements recorded more than this many seconds before it began
        /// and keeps newer ones.
        /// </summary>
        private const float PlacedSeconds = 10f;
        /// <summary>
        /// RPC names, which the server and clients must both register under the same strings.
        /// </summary>
        private const string RequestRpc = "valheim.epiclootprogressionfix.bounty-spots";
        private const string ReplyRpc = "valheim.epiclootprogressionfix.bounty-spots-reply";
        private const string PlacedRpc = "valheim.epiclootprogressionfix.bounty-spot-placed";

        /// <summary>
        /// Stable hashes matched against each ZDO's prefab during the walk.
        /// </summary>
        private static readonly int SpawnerPrefab = "EL_SpawnController".GetStableHashCode();
        private static readonly int ChestPrefab = "loot_chest_stone".GetStableHashCode();
        /// <summary>
        /// A stone chest counts as a treasure chest only when this key holds a non-empty string.
        /// </summary>
        private static readonly int ChestBiomeKey = "TreasureMapChest.Biome".GetStableHashCode();
        /// <summary>
        /// Reflected access to ZDOMan's per-sector object lists, which WorldSpots walks.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        /// <summary>
        /// Server-side points placed since the last completed walk, each stamped with the real time
        /// it was recorded; they are appended to every Current list.
        /// </summary>
        private static readonly List<KeyValuePair<Vector2, float>> placed = new List<KeyValuePair<Vector2, float>>();

        // One world's refresh is neither fetched twice nor allowed to overwrite a
        // later one that arrives first.
        private static ZNet scanningWorld;
        /// <summary>
        /// Callbacks for the walk in flight, or null when none runs. WorldSpots holds the same list
        /// instance and clears this field only if it still points there.
        /// </summary>
        private static List<Action<List<Vector2>>> waiting;
        /// <summary>
        /// The world whose completed walk filled known; any other ZNet instance makes the cache
        /// unusable.
        /// </summary>
        private static ZNet knownWorld;
        /// <summary>
        /// The world placed belongs to; Placed clears the list when this differs from
        /// ZNet.instance.
        /// </summary>
        private static ZNet placedWorld;
        /// <summary>
        /// ZDOs kept by the last completed walk, each paired with the id it had then. Current
        /// re-reads them on every call, so positions are those at request time.
        /// </summary>
        private static List<KeyValuePair<ZDOID, ZDO>> known;
        /// <summary>
        /// Client side, keyed by request id; a null value means the request is still waiting.
        /// </summary>
        private static readonly Dictionary<int, List<Vector2>> replies = new Dictionary<int, List<Vector2>>();

        /// <summary>
        /// Incremented for each client request, so a late reply to an earlier request cannot fill a
        /// newer one.
        /// </summary>
        private static int lastRequest;
        /// <summary>
        /// Stable hashes of every prefab that carries a Character, built once on the first walk.
        /// AddSpots needs the set for any ZDO that is neither a spawner nor a chest.
        /// </summary>
        private static HashSet<int> creatures;
        /// <summary>
        /// The set belongs to the MerchantPanel instance, so indices added here persist for that
        /// panel.
        /// </summary>
        private static readonly AccessTools.FieldRef<MerchantPanel, HashSet<int>> FailedPanels =
            AccessTools.FieldRefAccess<MerchantPanel, HashSet<int>>("_failedPanels");
        private static ManualLogSource log;
        /// <summary>
        /// These delegates are bound by reflection in Initialize and are null until it runs.
        /// </summary>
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
        private static Func<TreasureMapsAdventureFeature, Heightmap.Biome, Vector3, AdventureSaveData, bool> createTreasure;

        /// <summary>
        /// When set, ShowAccepted rebuilds the whole trader instead of updating its panels one by
        /// one.
        /// </summary>
        internal static bool RedrawAll;

        /// <summary>
        /// When set, every Clearance query compares all spots and bypasses the grid.
        /// </summary>
        internal static bool CompareAll;

        /// <summary>
        /// Finds EpicLoot's internal types by name and throws when the biome index members are
        /// missing. It then binds every delegate and installs the patches last, since the patched
        /// code depends on the delegates.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger)
        {
            log = logger;

            var epicLoot = typeof(BountyInfo).Assembly;
            var bucket = epicLoot.GetType("EpicLoot.Adventure.WorldBiomeIndex", true);
            var cache = epicLoot.GetType("EpicLoot.Adventure.Feature.BountyLocationEarlyCache", true);
            var index = AccessTools.Inner(bucket, "BiomeBucket");
            var state = AccessTools.PropertyGetter(bucket, "State");
            var size = AccessTools.PropertyGetter(bucket, "CellSize");
            var all = AccessTools.Field(bucket, "Buckets");
            if (state == null || size == null || all == null || index == null)
            {
                throw new InvalidOperationException("EpicLoot's world biome index changed.");
            }
            // State, CellSize and Buckets are static, hence the null target.
            indexState = () => state.Invoke(null, null);
            cellSize = () => (float)size.Invoke(null, null);
            buckets = () => (IDictionary)all.GetValue(null);
            // Radius, X and Z are parallel arrays on each biome bucket, with one entry per cell.
            radii = AccessTools.FieldRefAccess<float[]>(index, "Radius");
            eastings = AccessTools.FieldRefAccess<float[]>(index, "X");
            northings = AccessTools.FieldRefAccess<float[]>(index, "Z");
            ensureBuilt = AccessTools.MethodDelegate<Action>(AccessTools.Method(bucket, "EnsureBuilt"));
            check = AccessTools.MethodDelegate<CandidateCheck>(
                AccessTools.Method(bucket, "TryCandidate"));
            band = AccessTools.MethodDelegate<BandLookup>(
                AccessTools.Method(cache, "GetRadiusBand"));
            epicLootSearch = AccessTools.MethodDelegate<Func<Heightmap.Biome, AdventureSaveData, Action<bool, Vector3>, IEnumerator>>(
                AccessTools.Method(cache, "TryGetBiomePoint"));
            spawn = AccessTools.MethodDelegate<Action<BountyInfo, Vector3, Vector3>>(
                AccessTools.Method(typeof(BountiesAdventureFeature), "SpawnBountyInitilizer"));
            createTreasure = AccessTools.MethodDelegate<Func<TreasureMapsAdventureFeature, Heightmap.Biome, Vector3, AdventureSaveData, bool>>(
                AccessTools.Method(typeof(TreasureMapsAdventureFeature), "CreateTreasureSpawner"));

            // AcceptBounty and SpawnTreasureChest get prefixes that return a replacement
            // coroutine. OnNewConnection gets a postfix so that each new peer's RPCs are
            // registered.
            harmony.Patch(
                AccessTools.Method(typeof(BountiesAdventureFeature), "AcceptBounty"),
                prefix: new HarmonyMethod(typeof(BountyPlacement), nameof(Accept)));
            harmony.Patch(
                AccessTools.Method(typeof(TreasureMapsAdventureFeature), "SpawnTreasureChest"),
                prefix: new HarmonyMethod(typeof(BountyPlacement), nameof(BuyTreasure)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(BountyPlacement), nameof(Register)));
        }

        /// <summary>
        /// Harmony matches these parameters to AcceptBounty's by name. Returning false skips
        /// EpicLoot's method, so the caller runs the coroutine built here.
        /// </summary>
        private static bool Accept(
            Player player,
            BountyInfo bounty,
            Action<bool, Vector3> callback,
            ref IEnumerator __result)
        {
            __result = Place(player, bounty, callback);
            return false;
        }

        /// <summary>
        /// Same as Accept, for a bought treasure map, with parameters matched to
        /// SpawnTreasureChest's.
        /// </summary>
        private static bool BuyTreasure(
            TreasureMapsAdventureFeature __instance,
            Heightmap.Biome biome,
            Player player,
            int price,
            Action<int, bool, Vector3> callback,
            ref IEnumerator __result)
        {
            __result = PlaceTreasure(__instance, biome, player, price, callback);
            return false;
        }

        /// <summary>
        /// Gathers spots, runs Pick, and uses EpicLoot's unspaced search if Pick found nothing;
        /// only then is the chest created. The callback gets the price only when creation
        /// succeeded, and 0 with false otherwise.
        /// </summary>
        private static IEnumerator PlaceTreasure(
            TreasureMapsAdventureFeature feature,
            Heightmap.Biome biome,
            Player player,
            int price,
            Action<int, bool, Vector3> callback)
        {
            var saveData = player.GetAdventureSaveData();
            var spots = new List<Vector2>();
            // Unity runs a yielded IEnumerator to completion before this coroutine continues, so
            // spots is complete on the next line.
            yield return CollectSpots(saveData, spots, "treasure chest");

            var found = false;
            var point = Vector3.zero;
            yield return Pick(biome, spots, "treasure chest", (success, chosenPoint) =>
            {
                found = success;
                point = chosenPoint;
            });
            if (!found)
            {
                log.LogWarning(
                    $"No suitable {biome} spot in its band; EpicLoot places this " +
                    "treasure chest without keeping it clear of others.");
                yield return epicLootSearch(biome, saveData, (success, chosenPoint) =>
                {
                    found = success;
                    point = chosenPoint;
                });
            }
            // createTreasure is not called when no point was found.
            if (found && createTreasure(feature, biome, point, saveData))
            {
                // Recorded with the server so the next placement by any player avoids this point
                // before a walk sees the chest.
                ReportPlaced(point);
                callback?.Invoke(price, true, point);
            }
            else
            {
                callback?.Invoke(0, false, Vector3.zero);
            }
        }

        /// <summary>
        /// Follows the same steps as PlaceTreasure for a bounty, except that the save data must
        /// accept the bounty before anything is spawned or counted.
        /// </summary>
        private static IEnumerator Place(
            Player player,
            BountyInfo bounty,
            Action<bool, Vector3> callback)
        {
            var saveData = player.GetAdventureSaveData();
            var spots = new List<Vector2>();
            yield return CollectSpots(saveData, spots, "bounty");

            var found = false;
            var point = Vector3.zero;
            yield return Pick(bounty.Biome, spots, "bounty", (success, chosenPoint) =>
            {
                found = success;
                point = chosenPoint;
            });
            if (!found)
            {
                log.LogWarning(
                    $"No suitable {bounty.Biome} spot in its band; EpicLoot places " +
                    "this bounty without keeping it clear of others.");
                yield return epicLootSearch(bounty.Biome, saveData, (success, chosenPoint) =>
                {
                    found = success;
                    point = chosenPoint;
                });
            }
            if (found)
            {
                // Nothing is spawned for a bounty the save data refused.
                if (!saveData.AcceptedBounty(bounty, point, Vector3.zero))
                {
                    log.LogWarning(
                        $"Save data refused bounty {bounty.ID} ({bounty.Biome}, " +
                        $"state={bounty.State}); nothing was spawned.");
                    callback?.Invoke(false, point);
                    yield break;
                }

                // The counter is raised and saved before the bounty spawns.
                saveData.NumberOfTreasureMapsOrBountiesStarted++;
                player.SaveAdventureSaveData();
                spawn(bounty, point, Vector3.zero);
                ReportPlaced(point);
            }
            // Called with false when both searches failed; the save data is untouched in that
            // case.
            callback?.Invoke(found, point);

            // Panels are redrawn only after a successful accept while the store is visible.
            // Unity's implicit bool treats a destroyed panel as false.
            var panel = found && StoreGui.IsVisible() ? MerchantPanel.Instance : null;
            if (panel)
            {
                ShowAccepted(panel);
            }
        }

        // With RedrawAll set, every panel is rebuilt through EpicLoot's RefreshAll.
        private static void ShowAccepted(MerchantPanel panel)
        {
            if (RedrawAll)
            {
                panel.RefreshAll();
                return;
            }
            // One Currencies value serves every panel, and a panel that threw is
            // skipped from then on.
            var currencies = panel.GetPlayerCurrencies();
            var failed = FailedPanels(panel);
            // Indices into Panels match those in the failed set, so the loop goes by index.
            for (var i = 0; i < panel.Panels.Count; ++i)
            {
                if (failed.Contains(i)) continue;
                var item = panel.Panels[i];
                try
                {
                    if (item is ClaimableBountiesListPanel)
                    {
                        // The claimable list gains the accepted bounty.
                        item.RefreshItems(currencies);
                    }
                    else if (!(item is AvailableBountiesListPanel))
                    {
                        // Panels other than the two bounty lists drop their selection; the
                        // available list keeps both its items and its selection, and only its
                        // button is refreshed.
                        item.ClearSelection();
                    }
                    item.RefreshButton(currencies);
                }
                catch (Exception exception)
                {
                    // A panel that throws once is marked and is not touched again by this method.
                    failed.Add(i);
                    log.LogError(
                        $"Redrawing the trader's {item.GetType().Name} after an " +
                        $"accept failed; it stays as it is until the trader is " +
                        $"opened again.\n{exception}");
                }
            }
        }

        // The player's own open work comes from the save data. Every other
        // player's is asked of the server, which answers or times out.
        private static IEnumerator CollectSpots(AdventureSaveData saveData, List<Vector2> spots, string what)
        {
            // A pin is Position plus MinimapCircleOffset, the same sum TryReadSpot uses for bounty
            // creatures.
            foreach (var bounty in saveData.Bounties)
            {
                // Only bounties in progress and purchased maps hold a spot.
                if (bounty.State == BountyState.InProgress)
                {
                    spots.Add(Flat(bounty.Position + bounty.MinimapCircleOffset));
                }
            }
            foreach (var treasure in saveData.TreasureMaps)
            {
                if (treasure.State == TreasureMapState.Purchased)
                {
                    spots.Add(Flat(treasure.Position + treasure.MinimapCircleOffset));
                }
            }

            // The server names every open spot by walking the world it holds.
            if (ZNet.instance.IsServer())
            {
                // A host answers in-process. The walk's list may repeat the player's own spots,
                // which leaves the nearest distance unchanged.
                var received = false;
                RequestSpots(result =>
                {
                    spots.AddRange(result);
                    received = true;
                });
                // Waits until the callback runs or the world shuts down; in the second case
                // placement goes on with the spots already gathered.
                while (!received && ZNet.instance)
                {
                    yield return null;
                }
                yield break;
            }

            var server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                log.LogWarning(
                    $"Not connected to a server; this {what} keeps clear of the " +
                    "player's own bounties and treasure only.");
                yield break;
            }

            // Registering the id with null before sending lets Receive accept exactly one reply
            // for it.
            var id = ++lastRequest;
            replies[id] = null;
            server.m_rpc.Invoke(RequestRpc, id);

            // Real time, so a paused or slowed game still times out after ten seconds.
            var deadline = Time.realtimeSinceStartup + ReplySeconds;
            while (replies[id] == null && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            var others = replies[id];
            // Removed on both paths, so a late reply finds no entry and is dropped.
            replies.Remove(id);

            if (others == null)
            {
                log.LogWarning(
                    $"The server did not report open bounties and treasure within " +
                    $"{ReplySeconds:0} seconds; this {what} keeps clear of the " +
                    "player's own only.");
                yield break;
            }
            spots.AddRange(others);
        }

        // EpicLoot's search is rewritten so the spot another player already chose
        // - including one an accepted bounty keeps on their disk - can be avoided.
        private static IEnumerator Pick(
            Heightmap.Biome biome,
            List<Vector2> spots,
            string what,
            Action<bool, Vector3> onComplete)
        {
            // Asks EpicLoot to build its biome index, then waits while it reports Building. Any
            // state other than Ready afterwards, or a biome without a bucket, ends in failure, and
            // the caller then uses EpicLoot's search.
            ensureBuilt();
            var deadline = Time.unscaledTime + IndexSeconds;
            while (indexState().ToString() == "Building" && Time.unscaledTime < deadline)
            {
                yield return null;
            }
            IDictionary all = indexState().ToString() == "Ready" ? buckets() : null;
            var bucket = all != null && all.Contains(biome) ? all[biome] : null;
            if (bucket == null)
            {
                onComplete(false, Vector3.zero);
                yield break;
            }

            // LowerBound and UpperBound turn the biome's radius band into the slice first to first
            // + count. Example: radii 100, 200, 300, 400 with a band of 150 to 300 give first 1
            // and count 2.
            band(biome, out var min, out var max);
            var r = radii(bucket);
            var x = eastings(bucket);
            var z = northings(bucket);
            var first = LowerBound(r, min);
            var count = UpperBound(r, max) - first;
            // One index per placement, built from the gathered spots.
            var nearest = new SpotIndex(spots);
            // Each cell's clearance is measured once and reused by the fallback.
            var clearance = new float[Math.Max(count, 0)];
            var clear = new List<int>();
            for (var i = 0; i < count; ++i)
            {
                if (i > 0 && i % CellsPerFrame == 0) yield return null;
                clearance[i] = nearest.Clearance(new Vector2(x[first + i], z[first + i]));
                // With no spots every clearance is infinite, so every cell in the band is clear.
                if (clearance[i] >= Spacing) clear.Add(i);
            }

            // Clear cells are tried in random order.
            Shuffle(clear);
            var checks = 0;
            // Index of the first clear cell that passes without zone agreement, or -1 until one
            // does.
            var mixed = -1;
            foreach (var i in clear)
            {
                if (++checks % ChecksPerFrame == 0) yield return null;
                var candidate = new Vector2(x[first + i], z[first + i]);
                // The strict check requires both the band and agreement with the cell's zone.
                if (Suitable(biome, candidate, min, max, true, out var center))
                {
                    var spot = Refine(
                        biome, candidate, center, min, max, true, nearest, Spacing);
                    log.LogInfo(
                        $"Placed a {biome} {what} at ({spot.x:0}, {spot.z:0}), " +
                        $"{Flat(spot).magnitude:0} m from the world center and " +
                        $"{Describe(nearest.Clearance(Flat(spot)))} from the nearest of " +
                        $"{spots.Count} open bounty and treasure spots; {clear.Count} of " +
                        $"{count} band cells were clear.");
                    onComplete(true, spot);
                    yield break;
                }

                // Each clear cell gets the relaxed check at most once, and only until the first
                // pass is found.
                if (mixed < 0 && Suitable(biome, candidate, min, max, false, out _))
                {
                    mixed = i;
                }
            }

            if (mixed >= 0)
            {
                // No clear cell agrees with its zone; the first clear one that
                // passes without that check is used.
                var at = new Vector2(x[first + mixed], z[first + mixed]);
                // Run again to recover the center point, which the loop did not keep.
                Suitable(biome, at, min, max, false, out var center);
                var halfway = Refine(biome, at, center, min, max, false, nearest, Spacing);
                log.LogInfo(
                    $"Placed a {biome} {what} at ({halfway.x:0}, {halfway.z:0}) in a " +
                    $"mixed-biome zone, {Describe(nearest.Clearance(Flat(halfway)))} from " +
                    "the nearest open spot.");
                onComplete(true, halfway);
                yield break;
            }

            // Nothing cleared the margin; cells are ranked by clearance, farthest
            // first, with the distances already measured.
            var order = Enumerable.Range(0, count).ToArray();
            // Negated clearances serve as sort keys, which orders the cell indices from farthest
            // to nearest. The keys are a throwaway copy, so clearance stays indexed by cell.
            Array.Sort(clearance.Select(value => -value).ToArray(), order);
            var clearest = -1f;
            foreach (var i in order)
            {
                if (++checks % ChecksPerFrame == 0) yield return null;
                if (Suitable(biome, new Vector2(x[first + i], z[first + i]),
                    min, max, false, out _))
                {
                    // clearest is the clearance of the best-ranked cell that passes the relaxed
                    // check, which need not be the best cell overall.
                    clearest = clearance[i];
                    break;
                }
            }
            if (clearest < 0f)
            {
                onComplete(false, Vector3.zero);
                yield break;
            }
            // Any suitable cell with at least this share of the best clearance is
            // taken at random.
            var needed = clearest * FallbackShare;
            // Because order is sorted, TakeWhile yields exactly the cells at or above needed.
            // Example: clearances 900, 700 and 300 with clearest 700 give needed 350 and keep the
            // first two.
            var roomy = order.TakeWhile(on => clearance[on] >= needed).ToList();
            Shuffle(roomy);
            foreach (var i in roomy)
            {
                // checks keeps counting across all three loops, so yields stay evenly spaced.
                if (++checks % ChecksPerFrame == 0) yield return null;
                var candidate = new Vector2(x[first + i], z[first + i]);
                if (Suitable(biome, candidate, min, max, false, out var center))
                {
                    // Refine's random points need only the reduced clearance, not Spacing.
                    var spot = Refine(
                        biome, candidate, center, min, max, false, nearest, needed);
                    log.LogWarning(
                        $"No suitable {biome} cell in the {min:0}-{max:0} m band is " +
                        $"{Spacing:0} m from all {spots.Count} open bounty and treasure " +
                        $"spots; placed this {what} at ({spot.x:0}, {spot.z:0}), " +
                        $"{nearest.Clearance(Flat(spot)):0} m from the nearest, among " +
                        $"{roomy.Count} cells at least {needed:0} m clear; the clearest " +
                        $"is {clearest:0} m.");
                    onComplete(true, spot);
                    yield break;
                }
            }
            // Reached when no roomy cell passes, and the caller then uses EpicLoot's search.
            onComplete(false, Vector3.zero);
        }

        // Fisher-Yates shuffle with Unity's random.
        private static void Shuffle(List<int> cells)
        {
            // Each position swaps with a random one at or before it. Random.Range's integer upper
            // bound is exclusive, hence i + 1.
            for (var i = cells.Count - 1; i > 0; --i)
            {
                var other = Random.Range(0, i + 1);
                (cells[i], cells[other]) = (cells[other], cells[i]);
            }
        }

        // A few random points within half a cell are tried for one that keeps the
        // needed clearance; the cell's own point otherwise.
        private static Vector3 Refine(
            Heightmap.Biome biome,
            Vector2 cell,
            Vector3 center,
            float min,
            float max,
            bool ownZone,
            SpotIndex spots,
            float needed)
        {
            // Offsets reach half of EpicLoot's cell size, at most six times. If none qualifies,
            // center is returned; it passed Suitable, but its clearance is not rechecked here.
            var reach = cellSize() * 0.5f;
            for (var attempt = 0; attempt < 6; ++attempt)
            {
                var candidate = cell + Random.insideUnitCircle * reach;
                if (spots.Clearance(candidate) >= needed &&
                    Suitable(biome, candidate, min, max, ownZone, out var point))
                {
                    return point;
                }
            }
            return center;
        }

        private static bool Suitable(
            Heightmap.Biome biome,
            Vector2 candidate,
            float min,
            float max,
            bool ownZone,
            out Vector3 point)
        {
            // The band is always required, and ownZone chooses whether zone agreement is. The
            // attempt counter EpicLoot expects is a fresh local whose value is discarded.
            var tried = 0;
            return check(biome, candidate, min, max, true, ownZone, ref tried, out point);
        }

        /// <summary>
        /// Drops the height: x stays x and the world's z becomes y.
        /// </summary>
        private static UnityEngine.Vector2 Flat(UnityEngine.Vector3 position) =>
            new UnityEngine.Vector2(position.x, position.z);

        /// <summary>
        /// Infinite clearance means no open spots were known.
        /// </summary>
        private static string Describe(float clearance) =>
            float.IsPositiveInfinity(clearance) ? "any distance" : $"{clearance:0} m";

        // Shared arrays are sorted by radius; both bounds fall out of binary search.
        private static int LowerBound(float[] sorted, float value)
        {
            // Returns the first index whose radius is at least value, or the length when there is
            // none; for 100, 200, 300 and value 150 this is 1.
            var low = 0;
            var high = sorted.Length;
            while (low < high)
            {
                var mid = low + (high - low) / 2;
                if (sorted[mid] < value) low = mid + 1;
                else high = mid;
            }
            return low;
        }

        /// <summary>
        /// Returns the first index whose radius exceeds value; for 100, 200, 300 and value 200 this
        /// is 2, so a radius equal to the maximum is included.
        /// </summary>
        private static int UpperBound(float[] sorted, float value)
        {
            var low = 0;
            var high = sorted.Length;
            while (low < high)
            {
                var mid = low + (high - low) / 2;
                if (sorted[mid] <= value) low = mid + 1;
                else high = mid;
            }
            return low;
        }

        /// <summary>
        /// Runs after every new connection. On the server, each peer gets the request and placement
        /// handlers, and calls from a peer that is not ready are ignored. Clients register only the
        /// reply handler.
        /// </summary>
        private static void Register(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<int>(RequestRpc, (rpc, id) =>
                {
                    if (!peer.IsReady()) return;
                    RequestSpots(result =>
                    {
                        // The walk can take several frames, so the connection is checked again
                        // before answering.
                        if (!rpc.IsConnected()) return;
                        // The id is sent back so the client can pair the list with its waiting
                        // request.
                        rpc.Invoke(ReplyRpc, new object[] { id, Pack(result) });
                    });
                });
                peer.m_rpc.Register<Vector3>(PlacedRpc, (rpc, point) =>
                {
                    if (peer.IsReady()) Placed(point);
                });

                // Nothing survives a restart, so a world's first arrival walks it.
                if (knownWorld != __instance) Scan(null);
            }
            else
            {
                peer.m_rpc.Register<int, ZPackage>(ReplyRpc, Receive);
            }
        }

        private static void ReportPlaced(Vector3 point)
        {
            // A host records the point directly, and a client with no server peer sends nothing.
            if (ZNet.instance.IsServer())
            {
                Placed(point);
                return;
            }
            ZNet.instance.GetServerPeer()?.m_rpc.Invoke(PlacedRpc, point);
        }

        private static void Placed(Vector3 point)
        {
            // Places from another world are dropped.
            if (placedWorld != ZNet.instance) placed.Clear();
            placedWorld = ZNet.instance;
            // Stamped with real time so that a completed walk can prune it against the moment the
            // walk began.
            placed.Add(new KeyValuePair<Vector2, float>(Flat(point), Time.realtimeSinceStartup));
        }

        private static void Receive(ZRpc rpc, int id, ZPackage package)
        {
            // An unknown id or a second reply for the same one is ignored.
            if (!replies.TryGetValue(id, out var reply) || reply != null) return;

            // Fields are read in the order Pack writes them: the count, then x and y for each
            // spot.
            var count = package.ReadInt();
            var spots = new List<Vector2>(count);
            for (var i = 0; i < count; ++i)
            {
                spots.Add(new Vector2(package.ReadSingle(), package.ReadSingle()));
            }
            replies[id] = spots;
        }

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

        private static void RequestSpots(Action<List<Vector2>> reply)
        {
            // With a completed walk for this world, the caller gets the cached list at once, and a
            // fresh walk starts for later requests; otherwise the caller waits on a walk.
            if (knownWorld == ZNet.instance && known != null)
            {
                reply(Current());
                Scan(null);
                return;
            }
            Scan(reply);
        }

        private static void Scan(Action<List<Vector2>> reply)
        {
            // Joins a walk already running for this world, so concurrent requests share one; a
            // null reply only starts or joins a refresh. A walk for an older world keeps running
            // but no longer owns waiting.
            if (waiting != null && scanningWorld == ZNet.instance)
            {
                if (reply != null) waiting.Add(reply);
                return;
            }

            scanningWorld = ZNet.instance;
            waiting = new List<Action<List<Vector2>>>();
            if (reply != null) waiting.Add(reply);
            // Runs on the ZNet object of the world being walked.
            scanningWorld.StartCoroutine(WorldSpots(waiting));
        }

        private static List<Vector2> Current()
        {
            var spots = new List<Vector2>();
            var bounties = new HashSet<string>();
            // Precondition: known was filled for this world. AddSpots re-reads each cached ZDO, so
            // creatures report their present positions, and a ZDO that no longer matches adds
            // nothing.
            foreach (var entry in known)
            {
                // ZDOs are pooled; one reused since the walk names another object.
                if (entry.Value.m_uid != entry.Key) continue;
                AddSpots(entry.Value, spots, bounties);
            }
            if (placedWorld == ZNet.instance)
            {
                spots.AddRange(placed.Select(entry => entry.Key));
            }
            return spots;
        }

        // The world's sectors are walked a few milliseconds per frame.
        private static IEnumerator WorldSpots(List<Action<List<Vector2>>> callbacks)
        {
            // watch times the whole walk for the log; started dates the walk for pruning placed.
            var watch = Stopwatch.StartNew();
            var started = Time.realtimeSinceStartup;
            if (creatures == null)
            {
                creatures = new HashSet<int>(ZNetScene.instance.m_prefabs
                    .Where(prefab => prefab.GetComponent<Character>())
                    .Select(prefab => prefab.name.GetStableHashCode()));
            }

            var found = new List<KeyValuePair<ZDOID, ZDO>>();
            var spots = new List<Vector2>();
            var bounties = new HashSet<string>();
            yield return null;
            // Measures the current frame's slice and restarts after each yield.
            var frame = Stopwatch.StartNew();
            var complete = false;
            try
            {
                foreach (var sector in Sectors(ZDOMan.instance))
                {
                    if (frame.ElapsedMilliseconds >= ScanMillisecondsPerFrame)
                    {
                        yield return null;
                        frame.Restart();
                    }
                    // A sector holding no objects is null.
                    if (sector == null) continue;
                    foreach (var zdo in sector)
                    {
                        if (!AddSpots(zdo, spots, bounties)) continue;
                        found.Add(new KeyValuePair<ZDOID, ZDO>(zdo.m_uid, zdo));
                    }
                }
                complete = true;
            }
            finally
            {
                // Cleared only if no newer Scan has replaced the list.
                if (waiting == callbacks) waiting = null;
                // A walk that finished in its own world replaces the cache. Otherwise its
                // callbacks still get the spots it gathered, without caching them.
                if (complete && scanningWorld == ZNet.instance)
                {
                    known = found;
                    knownWorld = scanningWorld;
                    // Places recorded more than ten seconds before the walk began are expected
                    // among the walked sectors. Later ones may lie in sectors the walk had already
                    // passed, so they are kept.
                    placed.RemoveAll(entry => entry.Value < started - PlacedSeconds);
                    foreach (var callback in callbacks) callback(Current());
                }
                else foreach (var callback in callbacks) callback(spots);
            }
            log.LogInfo(
                $"Found {spots.Count} open bounty and treasure spots in " +
                $"{watch.ElapsedMilliseconds} ms.");
        }

        private static bool AddSpots(ZDO zdo, List<Vector2> spots, HashSet<string> bounties)
        {
            // Returns whether the ZDO belongs in the cache: spawners, treasure chests and bounty
            // creatures do, and every other object does not.
            var prefab = zdo.GetPrefab();
            // A stone chest counts only with a non-empty treasure biome value.
            if (prefab == SpawnerPrefab || (prefab == ChestPrefab && zdo.GetString(ChestBiomeKey) != ""))
            {
                spots.Add(Flat(zdo.GetPosition()));
                return true;
            }
            if (!creatures.Contains(prefab))
            {
                return false;
            }

            // A bounty creature carries its bounty's id; each bounty's pin spot
            // is added once.
            var id = zdo.GetString(BountyCreature.IdKey);
            if (id == "")
            {
                return false;
            }
            spots.Add(Flat(zdo.GetPosition()));
            // HashSet.Add returns false for a repeated id, so each bounty's pin is read once per
            // list, while every creature's own position is still added.
            if (bounties.Add(id) && TryReadSpot(zdo, out var spot))
            {
                spots.Add(spot);
            }
            return true;
        }

        private static bool TryReadSpot(ZDO zdo, out Vector2 spot)
        {
            // spot stays at zero and false is returned when BountyCreature.TryRead fails.
            spot = Vector2.zero;
            if (!BountyCreature.TryRead(zdo, out var bounty))
            {
                return false;
            }
            spot = Flat(bounty.Position + bounty.MinimapCircleOffset);
            return true;
        }

        /// <summary>
        /// Shaped to match EpicLoot's GetRadiusBand and TryCandidate, which MethodDelegate binds to
        /// in Initialize.
        /// </summary>
        private delegate void BandLookup(Heightmap.Biome biome, out float min, out float max);
        private delegate bool CandidateCheck(
            Heightmap.Biome biome,
            Vector2 candidate,
            float minRadius,
            float maxRadius,
            bool requireBand,
            bool requireZoneAgreement,
            ref int candidatesTried,
            out Vector3 point);
    }
}
