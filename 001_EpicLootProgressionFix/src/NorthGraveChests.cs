/*
 * Rebuilds the buried chests of northern grave locations (ShipSetting02 and ShipSetting03) from
 * the item piles lying where those chests were, and keeps such chests from support wear. When a
 * grave's LocationProxy spawns, a server queues it directly and a client asks the server by RPC.
 * The server's coroutine loads the location prefab and its terrain, then Restore replays the
 * seeded layout to find each chest slot and moves a matching pile into a new buried chest. A
 * finished proxy is flagged with RecoveryKey, while Pending and Failed stop repeat runs until ZNet
 * shuts down. The namespace also plays EpicLoot's OffSet Attack sound one cue at a time through
 * the game's SFX mixer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class NorthGraveChests
    {
        /// <summary>
        /// ZDO bool set on a grave proxy once Restore has finished; Restore, OnLoaded and
        /// QueueRecovery all check it first, so a flagged grave is never processed again.
        /// </summary>
        internal const string RecoveryKey = "ProgressionFix Northern Grave Chests";

        /// <summary>
        /// Stable hash of the buried chest prefab, compared against ZDO prefab ids and used as the
        /// prefab of each new chest.
        /// </summary>
        internal static readonly int ChestPrefab = "TreasureChest_deepnorth_village".GetStableHashCode();
        private static readonly int ProxyPrefab = "LocationProxy".GetStableHashCode();
        /// <summary>
        /// Location ids of the two grave layouts, matched against the s_location int stored on a
        /// LocationProxy ZDO.
        /// </summary>
        private static readonly int[] GravePrefabs =
        {
            "ShipSetting02".GetStableHashCode(),
            "ShipSetting03".GetStableHashCode()
        };
        /// <summary>
        /// AccessTools delegates over two ZoneSystem methods: one turns a location id into its
        /// definition, the other is called each frame to load a zone until its terrain is there.
        /// </summary>
        private static readonly System.Func<ZoneSystem, int, ZoneSystem.ZoneLocation> GetLocation =
            AccessTools.MethodDelegate<System.Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) }));
        private static readonly System.Func<ZoneSystem, Vector2s, bool> LoadZone =
            AccessTools.MethodDelegate<System.Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new[] { typeof(Vector2s) }));
        /// <summary>
        /// ZDOIDs of proxies whose recovery timed out or threw; they are skipped until ClearWorld
        /// empties the set on shutdown.
        /// </summary>
        private static readonly HashSet<ZDOID> Failed = new HashSet<ZDOID>();
        /// <summary>
        /// ZDOIDs of proxies with a recovery coroutine running, so repeated spawn events or client
        /// requests do not start a second one.
        /// </summary>
        private static readonly HashSet<ZDOID> Pending = new HashSet<ZDOID>();
        private static ManualLogSource logger;
        /// <summary>
        /// Host given to Initialize that runs the recovery coroutines; Initialize must run before
        /// any recovery is queued.
        /// </summary>
        private static MonoBehaviour runner;
        internal const string RecoveryRequestRpc = "ProgressionFix.NorthernGraveRecovery";

        internal static void Initialize(ManualLogSource log, MonoBehaviour host)
        {
            logger = log;
            runner = host;
        }

        /// <summary>
        /// True only for a LocationProxy ZDO whose stored location id is one of the grave layouts.
        /// </summary>
        internal static bool IsGrave(ZDO proxy)
            => proxy.GetPrefab() == ProxyPrefab && GravePrefabs.Contains(proxy.GetInt(ZDOVars.s_location));

        /// <summary>
        /// Distance in the horizontal x/z plane only, so a buried object still counts as near the
        /// things on the surface above it.
        /// </summary>
        internal static float FlatDistance(Vector3 first, Vector3 second)
        {
            Vector2 delta = new Vector2(first.x - second.x, first.z - second.z);
            return delta.magnitude;
        }

        /// <summary>
        /// Collects ZDOs from the sectors FindSectorObjects returns for the zone holding the
        /// position; callers filter the list by flat distance themselves.
        /// </summary>
        internal static List<ZDO> Nearby(Vector3 position)
        {
            List<ZDO> objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, true), objects, null);
            return objects;
        }

        /// <summary>
        /// A buried grave chest has the grave chest prefab, a creator of 0 (no player built it) and
        /// a grave proxy within 24 units flat.
        /// </summary>
        internal static bool IsBuriedGraveChest(ZDO chest)
            => chest.GetPrefab() == ChestPrefab && chest.GetLong(ZDOVars.s_creator) == 0
                && Nearby(chest.GetPosition()).Any(proxy => IsGrave(proxy) && FlatDistance(proxy.GetPosition(), chest.GetPosition()) <= 24);

        /// <summary>
        /// World position and rotation of one chest in a grave's vanilla layout.
        /// </summary>
        internal sealed class ChestSlot
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Rebuilds where a grave's chests stood by replaying the location's seeded randomization
        /// on the prefab asset. Load is called but not awaited before Asset is read, so the asset
        /// must already be loaded; RecoverLoaded waits for IsLoaded before anything calls this.
        /// </summary>
        internal static List<ChestSlot> OriginalSlots(ZDO proxy)
        {
            ZoneSystem.ZoneLocation location = GetLocation(ZoneSystem.instance, proxy.GetInt(ZDOVars.s_location))
                ?? throw new InvalidOperationException("Northern grave definition is missing.");

            location.m_prefab.Load();

            GameObject prefab = location.m_prefab.Asset;
            // The asset's transform and the global random state are saved so the finally block can
            // put both back; the asset is shared and the game's random sequence must not shift.
            Vector3 prefabPosition = prefab.transform.position;
            Quaternion prefabRotation = prefab.transform.rotation;
            UnityEngine.Random.State randomState = UnityEngine.Random.state;
            ZNetView[] views = Utils.GetEnabledComponentsInChildren<ZNetView>(prefab);
            RandomSpawn[] spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(prefab);
            RandomObject[] objects = Utils.GetEnabledComponentsInChildren<RandomObject>(prefab);
            Vector3 locationRotation = proxy.GetRotation().eulerAngles;
            // Yaw is snapped to 22.5° steps; a stored yaw of 100° gives 100 / 22.5 = 4.44, rounded
            // to 4, so 90°.
            locationRotation.y = Mathf.Round(locationRotation.y / 22.5f) * 22.5f;
            Quaternion rotation = Quaternion.Euler(locationRotation);

            try
            {
                // Replay vanilla Location.SetupLocation with its immediate and non-clearing randomization methods.
                prefab.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                // Prepare runs before InitState, so the seeded sequence below starts from the seed
                // whatever Prepare does.
                foreach (RandomSpawn spawn in spawns)
                {
                    spawn.Prepare();
                }

                // Seeding with the proxy's stored seed and randomizing spawns, then objects, in a
                // fixed order gives the same choices on every call for the same grave.
                UnityEngine.Random.InitState(proxy.GetInt(ZDOVars.s_seed));
                Location locationComponent = prefab.GetComponent<Location>();
                foreach (RandomSpawn spawn in spawns)
                {
                    // Each randomizer gets its world position: the proxy position plus its local
                    // offset turned by the snapped rotation, which works because the prefab was
                    // moved to the origin above.
                    spawn.Randomize(proxy.GetPosition() + (rotation * spawn.transform.position), locationComponent, null);
                }

                foreach (RandomObject randomObject in objects)
                {
                    randomObject.Randomize(proxy.GetPosition() + (rotation * randomObject.transform.position), locationComponent, null);
                }

                // Only chest views the randomization left active become slots, with their offsets
                // mapped to world space the same way.
                return views
                    .Where(view => view.gameObject.activeSelf && Utils.GetPrefabName(view.gameObject) == "TreasureChest_deepnorth_village")
                    .Select(view => new ChestSlot
                    {
                        Position = proxy.GetPosition() + (rotation * view.transform.position),
                        Rotation = rotation * view.transform.rotation
                    }).ToList();
            }
            finally
            {
                // Undo every randomizer and reactivate every view, because the changes were made
                // on the shared prefab asset itself.
                foreach (RandomSpawn spawn in spawns)
                {
                    spawn.Reset();
                }

                foreach (RandomObject randomObject in objects)
                {
                    randomObject.Reset();
                }

                foreach (ZNetView view in views)
                {
                    view.gameObject.SetActive(true);
                }

                prefab.transform.SetPositionAndRotation(prefabPosition, prefabRotation);
                // Put back the random state saved above and release the Load reference this method
                // took.
                UnityEngine.Random.state = randomState;
                location.m_prefab.Release();
            }
        }

        /// <summary>
        /// Reports whether the ground near a position was changed, from saved terrain-comp data on
        /// nearby ZDOs or from objects carrying a player TerrainModifier. It throws instead of
        /// guessing when saved data has an unknown version or a grid that is not square, which
        /// makes Restore abandon the whole grave.
        /// </summary>
        internal static bool TerrainWasEdited(Vector3 position, List<ZDO> nearby)
        {
            foreach (ZDO data in nearby)
            {
                byte[] blob = data.GetByteArray(ZDOVars.s_TCData);
                if (blob != null)
                {
                    // Refuse recovery rather than assuming a changed format.
                    ZPackage package = new ZPackage(Utils.Decompress(blob));
                    // Layout read here: a version that must be 1, then an int, a Vector3 and a
                    // float that are skipped, then the vertex count.
                    if (package.ReadInt() != 1)
                    {
                        throw new InvalidOperationException("Unknown saved terrain format; northern grave recovery is skipped.");
                    }

                    package.ReadInt();
                    package.ReadVector3();
                    package.ReadSingle();
                    int vertices = package.ReadInt();
                    // The vertex count must be a square of at least 2 by 2; 4225 gives width 65,
                    // while 4000 rounds to 63 and 63 × 63 = 3969 fails.
                    int width = Mathf.RoundToInt(Mathf.Sqrt(vertices));
                    if (width < 2 || (width * width) != vertices)
                    {
                        throw new InvalidOperationException("Invalid saved terrain grid; northern grave recovery is skipped.");
                    }

                    // The grid spans one zone; with m_zoneSize 64 and width 65, vertices sit 1
                    // unit apart.
                    float spacing = ZoneSystem.instance.m_zoneSize / (width - 1);
                    for (int index = 0; index < vertices; index++)
                    {
                        // Only vertices with the flag set carry the two floats read next, so the
                        // reads must stay tied to the flag to keep the stream aligned.
                        if (package.ReadBool())
                        {
                            package.ReadSingle();
                            package.ReadSingle();
                            // Vertex offsets are centred on the ZDO: in a width-65 grid index 0
                            // sits at (-32, 0, -32) × spacing and index 4224 at (32, 0, 32) ×
                            // spacing.
                            Vector3 vertex = data.GetPosition() + new Vector3(
                                (index % width) - ((width - 1) * 0.5f),
                                0f,
                                (index / width) - ((width - 1) * 0.5f)) * spacing;
                            // A changed vertex within 3 units of the slot means the ground over
                            // the chest was edited.
                            if (FlatDistance(vertex, position) <= 3f)
                            {
                                return true;
                            }
                        }
                    }
                }

                // A ZDO whose prefab has a player TerrainModifier counts as an edit when its
                // radius plus 3 reaches the position.
                GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
                TerrainModifier modifier = prefab == null ? null : prefab.GetComponent<TerrainModifier>();
                if (modifier != null && modifier.m_playerModifiction
                    && FlatDistance(data.GetPosition(), position) <= modifier.GetRadius() + 3f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the dropped items a grave chest left at a slot, or returns null when the pile does
        /// not clearly fit that pattern. Example: Wood ×3, one Torch, Coins and one magic sword,
        /// all with the same spawn time, pass and the Torch, Coins and sword are returned; a second
        /// plain item, a second Coins stack or a fourth Wood fails.
        /// </summary>
        private static List<KeyValuePair<ZDO, ItemDrop.ItemData>> RecoverableSpill(Vector3 position, List<ZDO> nearby)
        {
            List<KeyValuePair<ZDO, ItemDrop.ItemData>> drops = new List<KeyValuePair<ZDO, ItemDrop.ItemData>>();
            foreach (ZDO data in nearby)
            {
                // Only dropped items, meaning ZDOs with saved item data, within 2 units flat of
                // the slot are considered.
                if (FlatDistance(data.GetPosition(), position) > 2f || data.GetByteArray(ZDOVars.s_itemData) == null)
                {
                    continue;
                }

                GameObject prefab = ObjectDB.instance.GetItemPrefab(data.GetPrefab());
                // An item with an unknown prefab makes the whole slot unrecoverable rather than
                // being left out.
                if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop))
                {
                    return null;
                }

                // Starts from a clone of the prefab's default item data, then loads the ZDO's
                // saved fields over it.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                ItemDrop.LoadFromZDO(item, data);
                long localUid = data.GetOwner();
                // An item a player has picked up or crafted rules out the slot.
                if (item.m_pickedUp || item.m_crafterID != 0L)
                {
                    return null;
                }
                // Owner 0 or this session may proceed; an item owned by another peer throws, which
                // aborts the whole Restore and removes the chests it already created.
                if (localUid != 0L && localUid != ZDOMan.GetSessionID())
                {
                    throw new InvalidOperationException("Northern grave spill is owned by another peer; source items remain in the world.");
                }

                drops.Add(new KeyValuePair<ZDO, ItemDrop.ItemData>(data, item));
            }

            int woodPrefab = "Wood".GetStableHashCode();
            int torchPrefab = "Torch".GetStableHashCode();
            // At least three drops, all with one spawn time that is not 0, since items dropped
            // together share it.
            if (drops.Count < 3 || drops.Select(pair => pair.Key.GetLong(ZDOVars.s_spawnTime)).Distinct().Count() != 1
                || drops[0].Key.GetLong(ZDOVars.s_spawnTime) == 0)
            {
                return null;
            }

            List<KeyValuePair<ZDO, ItemDrop.ItemData>> wood = drops.Where(pair => pair.Key.GetPrefab() == woodPrefab).ToList();
            List<KeyValuePair<ZDO, ItemDrop.ItemData>> torches = drops.Where(pair => pair.Key.GetPrefab() == torchPrefab).ToList();
            // Exactly one Wood stack of 3 and one Torch stack of 1.
            if (wood.Count != 1 || wood[0].Value.m_stack != 3 || torches.Count != 1 || torches[0].Value.m_stack != 1)
            {
                return null;
            }

            // At least one of these loot items must be present, no prefab may appear twice, and
            // every item other than Wood, Torch and these must be magic.
            HashSet<int> nativeLoot = new[] { "Coins", "Feathers", "ArrowCharred", "BoltCharred" }
                .Select(name => name.GetStableHashCode()).ToHashSet();
            if (!drops.Any(pair => nativeLoot.Contains(pair.Key.GetPrefab())) ||
                drops.GroupBy(pair => pair.Key.GetPrefab()).Any(group => group.Count() > 1))
            {
                return null;
            }
            if (drops.Any(pair => pair.Key.GetPrefab() != woodPrefab && pair.Key.GetPrefab() != torchPrefab
                && !nativeLoot.Contains(pair.Key.GetPrefab()) && !pair.Value.IsMagic()))
            {
                return null;
            }

            long timestamp = drops[0].Key.GetLong(ZDOVars.s_spawnTime);
            // Another dropped item within 8 units with the same spawn time means the pile reaches
            // past the 2-unit pick, so the slot is refused rather than split.
            if (nearby.Any(data => FlatDistance(data.GetPosition(), position) <= 8
                && data.GetByteArray(ZDOVars.s_itemData) != null
                && data.GetLong(ZDOVars.s_spawnTime) == timestamp
                && !drops.Any(pair => ReferenceEquals(pair.Key, data))))
            {
                return null;
            }

            // Wood is left out, so it goes neither into the chest nor onto the list Restore
            // destroys, and stays in the world.
            return drops.Where(pair => pair.Key.GetPrefab() != woodPrefab).ToList();
        }

        /// <param name="proxy">Loaded LocationProxy with Valheim's seeded, unchanged vanilla location.</param>
        /// <returns>The number of restored chests.</returns>
        internal static int Restore(ZDO proxy)
        {
            // An already flagged grave returns 0 without touching anything.
            if (proxy.GetBool(RecoveryKey))
            {
                return 0;
            }

            // Needs the location prefab already loaded, as OriginalSlots does; RecoverLoaded
            // provides that.
            List<ChestSlot> slots = OriginalSlots(proxy);
            List<ZDO> nearby = Nearby(proxy.GetPosition());
            List<ZDO> created = new List<ZDO>();
            List<ZDO> sourceSpills = new List<ZDO>();
            bool committed = false;
            GameObject chestPrefab = ZNetScene.instance.GetPrefab(ChestPrefab);
            if (chestPrefab == null)
            {
                throw new InvalidOperationException("Northern grave chest prefab is missing.");
            }
            // The prefab's Container gives the inventory name, background and size, so a pile that
            // fits the staging inventory fits the chest.
            Container recoveryContainer = chestPrefab.GetComponent<Container>();
            int destroyedSourceSpills = 0;

            try
            {
                foreach (ChestSlot slot in slots)
                {
                    // A slot is skipped when a chest still sits within 1 unit, or when
                    // player-built objects, tombstones or tamed creatures stand within 8 units.
                    if (nearby.Any(data => data.GetPrefab() == ChestPrefab && FlatDistance(data.GetPosition(), slot.Position) < 1f)
                        || nearby.Any(data => (data.GetLong(ZDOVars.s_creator) != 0
                            || data.GetPrefab() == "TombStone".GetStableHashCode()
                            || data.GetBool(ZDOVars.s_tamed)) && FlatDistance(data.GetPosition(), slot.Position) < 8))
                    {
                        continue;
                    }

                    // Also skipped when another grave lies within 48 units of this one, or when
                    // the ground over the slot was edited.
                    if (nearby.Any(data => data != proxy && IsGrave(data)
                        && FlatDistance(data.GetPosition(), proxy.GetPosition()) < 48)
                        || TerrainWasEdited(slot.Position, nearby))
                    {
                        continue;
                    }

                    List<KeyValuePair<ZDO, ItemDrop.ItemData>> spill = RecoverableSpill(slot.Position, nearby);
                    if (spill == null)
                    {
                        continue;
                    }

                    // Items are staged in a fresh inventory; no world object is removed until
                    // every slot has passed.
                    var items = new Inventory(recoveryContainer.m_name, recoveryContainer.m_bkg, recoveryContainer.m_width, recoveryContainer.m_height);
                    foreach (KeyValuePair<ZDO, ItemDrop.ItemData> pair in spill)
                    {
                        // One drop matched by two slots throws, so every chest made so far is
                        // removed and all items stay in the world.
                        if (sourceSpills.Contains(pair.Key))
                        {
                            throw new InvalidOperationException("Overlapping northern grave spills are ambiguous; source items remain in the world.");
                        }
                        // A clone goes into the chest, so it holds its own copy apart from the
                        // source drop's item.
                        if (!items.AddItem(pair.Value.Clone()))
                        {
                            throw new InvalidOperationException("Northern grave spill did not fit its original chest; source items remain in the world.");
                        }
                        sourceSpills.Add(pair.Key);
                    }

                    Vector3 place = slot.Position;
                    // Without loaded ground at the slot the height is unknown, and the grave is
                    // abandoned.
                    if (!ZoneSystem.instance.GetGroundHeight(place, out float localHeight))
                    {
                        throw new InvalidOperationException("Northern grave recovery requires its loaded terrain; source items remain in the world.");
                    }
                    // The chest is placed 2 units under the ground surface so it is buried.
                    place.y = localHeight - 2f;
                    // Prefab, persistence, distant flag and type are copied from the prefab's
                    // ZNetView so the new ZDO matches one the scene would create.
                    ZDO chest = ZDOMan.instance.CreateNewZDO(place, ChestPrefab);
                    created.Add(chest);
                    chest.SetPrefab(ChestPrefab);
                    ZNetView prefabView = chestPrefab.GetComponent<ZNetView>();
                    chest.Persistent = prefabView.m_persistent;
                    chest.Distant = prefabView.m_distant;
                    chest.Type = prefabView.m_type;
                    chest.SetOwner(ZDOMan.GetSessionID());
                    chest.SetRotation(slot.Rotation);
                    // Default items marked as added and EpicLoot's pending loot flag set false, so
                    // neither adds fresh loot; the chest holds only the pile's items.
                    chest.Set(ZDOVars.s_addedDefaultItems, true);
                    chest.Set("EpicLoot.ChestLootPending", false);
                    var package = new ZPackage();
                    items.Save(package);
                    chest.Set(ZDOVars.s_items, package.GetArray());
                }
                // From here on a failure keeps the chests; before this point the catch removes
                // them.
                committed = true;
                foreach (ZDO source in sourceSpills)
                {
                    // Ownership is taken before removal; a loaded instance goes through
                    // ZNetScene.Destroy, an unloaded one has its ZDO destroyed directly.
                    GameObject instance = ZNetScene.instance.FindInstance(source.m_uid);
                    source.SetOwner(ZDOMan.GetSessionID());
                    if (instance != null)
                    {
                        // Use the same backed-up removal path vanilla uses for picked-up dropped items.
                        ZNetScene.instance.Destroy(instance);
                    }
                    else
                    {
                        ZDOMan.instance.DestroyZDO(source);
                    }
                    destroyedSourceSpills++;
                }
                // The flag is set last, after the sources are gone, so a failure before it leaves
                // the grave eligible once Failed is cleared.
                proxy.Set(RecoveryKey, true);
                if (created.Count > 0)
                {
                    logger?.LogInfo($"Recovered {created.Count} northern grave chests at {proxy.GetPosition():F1}, preserving {destroyedSourceSpills} uncollected item objects; loot rolls remain consumed.");
                }
            }
            catch
            {
                // Before commit only chests exist and no source was touched, so removing the valid
                // chest ZDOs puts the world back; the exception is rethrown for RecoverLoaded to
                // log.
                if (!committed)
                {
                    foreach (ZDO chest in created)
                    {
                        if (chest.IsValid())
                        {
                            ZDOMan.instance.DestroyZDO(chest);
                        }
                    }
                }
                throw;
            }
            return created.Count;
        }

        /// <summary>
        /// Called after each LocationProxy spawn with SpawnLocation's result. A server queues the
        /// grave itself; a client sends the proxy's ZDOID as user id and id cast to int, which the
        /// server's handler casts back to uint without losing bits.
        /// </summary>
        internal static void OnLoaded(LocationProxy instance, bool spawned)
        {
            if (!spawned || ZNet.instance == null)
            {
                return;
            }

            ZDO proxy = instance.GetComponent<ZNetView>().GetZDO();
            if (proxy == null || !IsGrave(proxy) || proxy.GetBool(RecoveryKey) || Failed.Contains(proxy.m_uid))
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                QueueRecovery(proxy);
                return;
            }

            ZNet.instance.GetServerRPC()?.Invoke(RecoveryRequestRpc, proxy.m_uid.UserID, (int)proxy.m_uid.ID);
        }

        /// <summary>
        /// The server acts only for a ready peer whose reference position is within 384 units flat
        /// of a valid grave proxy.
        /// </summary>
        internal static bool RequestAllowed(ZNetPeer peer, ZDO proxy)
        {
            return peer != null && peer.IsReady() && proxy != null && proxy.IsValid() && IsGrave(proxy)
                && FlatDistance(peer.m_refPos, proxy.GetPosition()) <= 384;
        }

        /// <summary>
        /// The handler is registered on each new peer and closes over that peer, so the distance
        /// check uses the sender's own position.
        /// </summary>
        internal static void Register(ZNet network, ZNetPeer peer)
        {
            if (!network.IsServer())
            {
                return;
            }

            peer.m_rpc.Register<long, int>(RecoveryRequestRpc, (_, user, id) =>
            {
                ZDO proxy = ZDOMan.instance?.GetZDO(new ZDOID(user, (uint)id));
                if (RequestAllowed(peer, proxy))
                {
                    QueueRecovery(proxy);
                }
            });
        }

        /// <summary>
        /// Pending.Add returns false for a proxy already queued, so duplicate requests stop here.
        /// </summary>
        private static void QueueRecovery(ZDO proxy)
        {
            if (proxy.GetBool(RecoveryKey) || Failed.Contains(proxy.m_uid) || !Pending.Add(proxy.m_uid))
            {
                return;
            }

            runner.StartCoroutine(RecoverLoaded(proxy));
        }

        /// <summary>
        /// Waits for the location prefab, then for terrain at every slot, sharing one 30 second
        /// real-time deadline and checking once per frame. A timeout or a Restore failure puts the
        /// proxy into Failed.
        /// </summary>
        private static System.Collections.IEnumerator RecoverLoaded(ZDO proxy)
        {
            ZoneSystem.ZoneLocation location = GetLocation(ZoneSystem.instance, proxy.GetInt(ZDOVars.s_location));
            if (location == null)
            {
                // A missing definition clears Pending and throws out of the coroutine's first
                // step; the proxy does not go into Failed.
                Pending.Remove(proxy.m_uid);
                throw new InvalidOperationException("Requested northern grave definition is missing.");
            }

            // Holds a Load reference across frames; the Load and Release pairs inside
            // OriginalSlots nest within it, and the finally drops this one.
            location.m_prefab.Load();
            try
            {
                float deadline = Time.realtimeSinceStartup + 30f;
                while (!location.m_prefab.IsLoaded)
                {
                    if (Time.realtimeSinceStartup > deadline)
                    {
                        Failed.Add(proxy.m_uid);
                        logger.LogError($"Northern grave recovery at {proxy.GetPosition()} could not load its original layout and remains pending until reload.");
                        yield break;
                    }
                    yield return null;
                }
                // The proxy can be destroyed while waiting, and then nothing is done.
                if (!proxy.IsValid())
                {
                    yield break;
                }

                List<ChestSlot> slots = OriginalSlots(proxy);
                // The distinct zones of all slots are loaded every frame until each slot reports a
                // ground height.
                Vector2s[] zones = slots.Select(slot => ZoneSystem.GetZone(slot.Position)).Distinct().ToArray();
                while (slots.Any(slot => !ZoneSystem.instance.GetGroundHeight(slot.Position, out _)))
                {
                    foreach (Vector2s zone in zones)
                    {
                        LoadZone(ZoneSystem.instance, zone);
                    }

                    if (Time.realtimeSinceStartup > deadline)
                    {
                        Failed.Add(proxy.m_uid);
                        logger.LogError($"Northern grave recovery at {proxy.GetPosition()} could not load its terrain and remains pending until reload.");
                        yield break;
                    }
                    yield return null;
                }
                // Heightmaps are generated before Restore reads ground heights and terrain data.
                Heightmap.ForceGenerateAll();
                try
                {
                    Restore(proxy);
                }
                catch (Exception exception)
                {
                    // Restore's error is logged and the proxy is kept out of later attempts until
                    // reload.
                    Failed.Add(proxy.m_uid);
                    logger.LogError($"Northern grave recovery at {proxy.GetPosition()} failed and remains pending until reload: {exception}");
                }
            }
            finally
            {
                location.m_prefab.Release();
                Pending.Remove(proxy.m_uid);
            }
        }

        /// <summary>
        /// Called after ZNet.Shutdown, so the sets start empty for the next world.
        /// </summary>
        internal static void ClearWorld()
        {
            // Never let an old pending or failed proxy block recovery in a new world.
            Pending.Clear();
            Failed.Clear();
        }
    }

    /// <summary>
    /// Before each wear update, clears m_noSupportWear on buried grave chests so the flag no longer
    /// asks UpdateWear for wear from missing support. Once cleared, the early return skips the
    /// check for that object; other objects keep the flag as it was.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class NorthGraveChestSupport
    {
        private static void Prefix(WearNTear __instance)
        {
            if (!__instance.m_noSupportWear)
            {
                return;
            }
            ZNetView nview = GameFields.WearView(__instance);
            ZDO data = nview == null ? null : nview.GetZDO();
            if (data != null && data.GetPrefab() == NorthGraveChests.ChestPrefab && NorthGraveChests.IsBuriedGraveChest(data))
            {
                __instance.m_noSupportWear = false;
            }
        }
    }

    /// <summary>
    /// Hands every SpawnLocation result to OnLoaded.
    /// </summary>
    [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
    internal static class NorthGraveChestRecovery
    {
        private static void Postfix(LocationProxy __instance, bool __result)
        {
            NorthGraveChests.OnLoaded(__instance, __result);
        }
    }

    /// <summary>
    /// Registers the recovery RPC for each new connection; Register ignores it on clients.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class NorthGraveRecoveryConnection
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            NorthGraveChests.Register(__instance, peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class NorthGraveRecoveryShutdown
    {
        private static void Postfix()
        {
            NorthGraveChests.ClearWorld();
        }
    }

    /// <summary>
    /// Replaces EpicLoot's AudioSource.PlayClipAtPoint call in OffSetAttack.ReduceIncomingHit with
    /// Play, which plays at most one cue at a time through the SFX mixer at the configured volume.
    /// </summary>
    [HarmonyPatch(typeof(MagicItemEffects.OffSetAttack), "ReduceIncomingHit")]
    internal static class OffsetAttackSound
    {
        /// <summary>
        /// Source of the cue now playing; a new cue is dropped while this one still plays.
        /// </summary>
        private static AudioSource activeSound;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => Transpilers.CallInstead(instructions, x => x.Calls(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayClipAtPoint), new[] { typeof(AudioClip), typeof(Vector3) })),
                AccessTools.Method(typeof(OffsetAttackSound), nameof(Play)), 1, "EpicLoot's OffSet Attack sound call changed.");

        private static void Play(AudioClip clip, Vector3 position)
        {
            if (clip == null || AudioMan.instance == null || (activeSound != null && activeSound.isPlaying))
            {
                return;
            }

            // Uses the mixer group named exactly SFX so the game's effects volume applies to the
            // cue.
            var sfxMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX").First(group => group.name == "SFX");
            var sound = new GameObject("EpicLoot OffSet attack sound");
            sound.transform.position = position;
            activeSound = sound.AddComponent<AudioSource>();
            activeSound.playOnAwake = false;
            activeSound.outputAudioMixerGroup = sfxMixerGroup;
            activeSound.clip = clip;
            // A spatial blend of 1 makes the cue fully 3D at the hit position.
            activeSound.spatialBlend = 1f;
            activeSound.volume = Plugin.OffsetAttackVolume.Value;
            activeSound.Play();
            // Cleanup runs on the plugin instance looked up by its id and destroys the object 0.1
            // seconds after the clip ends, in real time so time scale does not change it.
            var plugin = (MonoBehaviour)BepInEx.Bootstrap.Chainloader.PluginInfos["valheim.epiclootprogressionfix"].Instance;
            plugin.StartCoroutine(FinishCue(sound, clip.length + 0.1f));
        }

        private static System.Collections.IEnumerator FinishCue(GameObject sound, float duration)
        {
            yield return new WaitForSecondsRealtime(duration);
            // The object may already be gone, for example after a scene change, so it is checked
            // before Destroy.
            if (sound != null)
            {
                UnityEngine.Object.Destroy(sound);
            }
        }
    }
}
