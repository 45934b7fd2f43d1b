/*
 * Decides which networked objects a client instantiates or counts as loaded, and makes objects
 * near adventure spawners appear first. Patches swap the sector searches in
 * ZNetScene.CreateDestroyObjects, ZNetScene.IsAreaReady and EpicLoot's uninstantiated-object check
 * for wrappers. Each wrapper runs the original search and then trims the result lists through
 * Keep. Begin fixes the reference point for one search and Enter caches per-sector flags in shared
 * static fields, so Keep depends on Begin having run first. AdventureReach sets adventureCentre
 * only while EpicLoot checks an area, narrowing the surface search. CreationOrder replaces the
 * sort in CreateObjectsSorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
    static class WorldLoading {
        internal const float PreloadMargin = 16;
        internal const float GroundAndObstacleMargin = 32;
        internal const float SwampEffectRadius = 160;
        internal const float PickupRadius = 160;
        /// <summary>
        /// Extra reach given to objects that already have an instance. Such an object is dropped
        /// only once it is this much beyond the distance at which it would be created.
        /// </summary>
        internal static float RemovalMargin = 32;
        internal static bool CreatureMargin = true;
        /// <summary>
        /// Subtracted from the radius in InsideSector, so a sector counts as wholly inside only
        /// with at least this much to spare.
        /// </summary>
        const float Allowance = 1;
        /// <summary>
        /// Shrinks the cached sector box slightly. Positions within this distance of a zone edge
        /// fall through to GetSector instead of being assumed to lie in the cached sector.
        /// </summary>
        const float SectorInset = 0.05f;
        static readonly int SwampMist = "vfx_swamp_mist".GetStableHashCode();
        static readonly int SwampFlies = "Flies".GetStableHashCode();
        static readonly int PlayerPrefab = "Player".GetStableHashCode();
        static readonly int ItemLayer = LayerMask.NameToLayer("item");
        /// <summary>
        /// Built on first use from every MonsterAI's consume list and never rebuilt afterwards.
        /// </summary>
        static HashSet<string> creatureFoods;
        /// <summary>
        /// Exact prefab-to-kind cache. Unknown is never stored, so prefabs that were missing are
        /// looked up again later.
        /// </summary>
        static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();
        static Kind lastKind = Kind.Unknown;
        static int lastPrefab;
        internal static bool ShortcutKinds = true;
        /// <summary>
        /// Must stay a power of two, because the slot index is masked with KindSlots - 1.
        /// </summary>
        const int KindSlots = 4096;
        static readonly int[] SlotPrefabs = new int[KindSlots];
        /// <summary>
        /// Slots start as Unknown, so an unused slot whose prefab entry is 0 can never produce a
        /// hit.
        /// </summary>
        static readonly Kind[] SlotKinds = Enumerable.Repeat(Kind.Unknown, KindSlots).ToArray();
        enum Kind { Other, FarVisible, Creature, Player, Fish, Pickup, Unknown }

        static Vector3 reference;
        static float creatureRadius;
        static float Radius => SimulationPresets.LocalRadius + PreloadMargin;
        /// <summary>
        /// The server peer's uid, or 0 when there is no server peer. Keep uses it to tell creatures
        /// owned by other clients from server-owned ones.
        /// </summary>
        static long serverPeer;
        static Vector2s sector;
        static bool sectorKnown;
        static bool groundSector;
        static bool retainedSector;
        static bool creatureSector;
        static bool swampSector;
        static float sectorLowX;
        static float sectorHighX;
        static float sectorLowZ;
        static float sectorHighZ;

        /// <summary>
        /// Squared distance from the reference to the nearest point of the square zone, ignoring
        /// height. Example with zone size 64: a centre 100 units away in x and level in z gives dx
        /// = 100 - 32 = 68, so the zone intersects any radius of 68 or more.
        /// </summary>
        internal static bool IntersectsSector(Vector2s sector, Vector3 reference, float radius) {
            Vector3 centre = ZoneSystem.GetZonePos(sector);
            float halfSize = ZoneSystem.instance.m_zoneSize * 0.5f;
            float dx = Mathf.Max(0, Mathf.Abs(centre.x - reference.x) - halfSize);
            float dz = Mathf.Max(0, Mathf.Abs(centre.z - reference.z) - halfSize);
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// Tests the zone's farthest corner, so true means the whole zone lies within radius minus
        /// Allowance. A radius at or below Allowance always gives false.
        /// </summary>
        static bool InsideSector(Vector2s sector, Vector3 reference, float radius) {
            Vector3 centre = ZoneSystem.GetZonePos(sector);
            float halfSize = ZoneSystem.instance.m_zoneSize * 0.5f;
            float x = Mathf.Abs(centre.x - reference.x) + halfSize;
            float z = Mathf.Abs(centre.z - reference.z) + halfSize;
            return radius > Allowance && x * x + z * z <= (radius - Allowance) * (radius - Allowance);
        }

        /// <summary>
        /// Horizontal distance only; height differences are ignored.
        /// </summary>
        static bool Within(Vector3 position, Vector3 reference, float radius) {
            float dx = position.x - reference.x;
            float dz = position.z - reference.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        static Kind KindOf(int prefab) {
            // Repeated lookups of the same prefab return at once. An Unknown result is never
            // reused, so it is always recomputed.
            if (prefab == lastPrefab && lastKind != Kind.Unknown) return lastKind;

            // Test one cached slot first; fall back to the exact dictionary
            // on a miss.
            int slot = (prefab ^ (prefab >> 12) ^ (prefab >> 24)) & (KindSlots - 1);
            if (ShortcutKinds && SlotPrefabs[slot] == prefab && SlotKinds[slot] != Kind.Unknown) {
                lastPrefab = prefab;
                return lastKind = SlotKinds[slot];
            }

            if (!Kinds.TryGetValue(prefab, out Kind value)) {
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                // A prefab that ZNetScene does not know yet is reported as Unknown without being
                // cached anywhere.
                if (prefabObject == null) return Kind.Unknown;

                // The order of the tests decides the kind when several apply. Player beats fish,
                // fish beats creature, creature beats far-visible, and only what is left can be a
                // pickup.
                if (prefab == PlayerPrefab) value = Kind.Player;
                else if (prefabObject.GetComponent<Fish>()) value = Kind.Fish;
                else if (CreaturePrefabs.IsCreature(prefabObject)) value = Kind.Creature;
                else if (DistantBuildings.CanBeFarVisible(prefabObject)) value = Kind.FarVisible;
                else {
                    ItemDrop drop = prefabObject.GetComponent<ItemDrop>();
                    // An item drop, Pickable or PickableItem counts as a pickup unless it is an
                    // item some creature eats.
                    value = (drop || prefabObject.GetComponent<Pickable>() || prefabObject.GetComponent<PickableItem>()) &&
                        !(drop && IsCreatureFood(drop))
                        ? Kind.Pickup : Kind.Other;
                    // Any non-trigger collider outside the item layer turns a pickup back into
                    // Other.
                    if (value == Kind.Pickup)
                        foreach (Collider collider in prefabObject.GetComponentsInChildren<Collider>(true))
                            if (!collider.isTrigger && collider.gameObject.layer != ItemLayer) {
                                value = Kind.Other;
                                break;
                            }
                }

                Kinds[prefab] = value;
            }

            SlotPrefabs[slot] = prefab;
            SlotKinds[slot] = value;
            lastPrefab = prefab;
            lastKind = value;
            return value;
        }

        static bool IsCreatureFood(ItemDrop item) {
            if (creatureFoods == null) {
                creatureFoods = new HashSet<string>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
                    MonsterAI ai = prefab.GetComponent<MonsterAI>();
                    if (ai == null || ai.m_consumeItems == null) continue;
                    foreach (ItemDrop consumed in ai.m_consumeItems)
                        if (consumed) creatureFoods.Add(consumed.m_itemData.m_shared.m_name);
                }
            }
            // Matching is by the item's shared name, so any prefab carrying that name counts as
            // creature food.
            return creatureFoods.Contains(item.m_itemData.m_shared.m_name);
        }

        static void Begin(Vector3 position) {
            reference = position;
            creatureRadius = Radius;
            serverPeer = ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            // Resetting sectorKnown forces the first Keep call after Begin to run Enter, so sector
            // flags are never reused from another reference point.
            sectorKnown = false;
        }

        static void Enter(Vector2s next) {
            sector = next;
            sectorKnown = true;
            // The ground flag uses the local radius plus 32. The retained flag adds RemovalMargin
            // on top, and only created objects use it.
            groundSector = IntersectsSector(next, reference, SimulationPresets.LocalRadius + GroundAndObstacleMargin);
            retainedSector = groundSector ||
                IntersectsSector(next, reference, SimulationPresets.LocalRadius + GroundAndObstacleMargin + RemovalMargin);
            creatureSector = InsideSector(next, reference, creatureRadius);
            swampSector = InsideSector(next, reference, SwampEffectRadius);
            Vector3 centre = ZoneSystem.GetZonePos(next);
            // Half the zone size minus SectorInset, so the cached box sits just inside the zone's
            // edges.
            float inset = ZoneSystem.instance.m_zoneSize * 0.5f - SectorInset;
            sectorLowX = centre.x - inset;
            sectorHighX = centre.x + inset;
            sectorLowZ = centre.z - inset;
            sectorHighZ = centre.z + inset;
        }

        static Vector3? adventureCentre;
        /// <summary>
        /// Reads the controller's private searchCentre field; AdventureReach uses it when a checked
        /// method's first argument is not a Vector3.
        /// </summary>
        static readonly AccessTools.FieldRef<object, Vector3> SearchCentre =
            AccessTools.FieldRefAccess<Vector3>(
                typeof(EpicLoot.EpicLoot).Assembly.GetType("EpicLoot.Adventure.AdventureSpawnController", true),
                "searchCentre");

        /// <summary>
        /// Entry point for callers outside this class. It sets the reference point itself, so it
        /// does not depend on an earlier search.
        /// </summary>
        internal static bool Keep(ZDO data, Vector3 reference) {
            Begin(reference);
            return Keep(data, false);
        }

        static bool Keep(ZDO data, bool far) {
            // Non-persistent objects are always kept.
            if (!data.Persistent) return true;

            // An object this peer owns is kept unless it is an uncreated creature that
            // CreatureOwnership.CanOwn rejects for this session.
            if (data.IsOwner()) return data.Created ||
                !CreaturePrefabs.IsCreature(data) || CreatureOwnership.CanOwn(data, ZDOMan.GetSessionID());

            Vector3 position = data.GetPosition();
            // A position inside the cached box skips GetSector. A position outside it re-enters
            // only when its sector actually differs.
            if (!sectorKnown || position.x < sectorLowX || position.x > sectorHighX ||
                position.z < sectorLowZ || position.z > sectorHighZ) {
                Vector2s next = data.GetSector();
                if (!sectorKnown || next != sector) Enter(next);
            }

            int prefab = data.GetPrefab();
            // The removal margin widens the distance tests only for objects that already have an
            // instance.
            float margin = data.Created ? RemovalMargin : 0;
            // Swamp mist and flies are kept when their whole sector lies within 160, or when they
            // are individually within 160 plus the margin.
            if (prefab == SwampMist || prefab == SwampFlies)
                return swampSector || Within(position, reference, SwampEffectRadius + margin);

            Kind kind = KindOf(prefab);
            // Unowned fish are always dropped. Unowned pickups are dropped beyond 160 plus the
            // margin unless the object is flagged Distant.
            if (!data.HasOwner() && (kind == Kind.Fish ||
                kind == Kind.Pickup && !data.Distant && !Within(position, reference, PickupRadius + margin))) return false;

            // Anything in a ground sector that also falls within the creature radius, sector-wide
            // or individually, is kept.
            if (groundSector && (creatureSector || Within(position, reference, creatureRadius))) return true;

            if (kind == Kind.Creature) {
                // Bounty main targets are kept at any distance.
                if (BountyCreature.IsMainTarget(data)) return true;
                // Creatures owned by a peer other than the server stay; others
                // are kept only within the removal margin once created.
                return data.HasOwner() && data.GetOwner() != serverPeer ||
                    CreatureMargin && data.Created && Within(position, reference, creatureRadius + RemovalMargin);
            }
            // Remaining objects are kept in ground sectors, in retained sectors once created, when
            // flagged Distant, or when they are players.
            if (groundSector || data.Created && retainedSector || data.Distant || kind == Kind.Player) return true;
            // Unknown kinds are kept so that prefabs not yet resolved are not dropped. Far-visible
            // objects are kept from the distant list, or when DistantBuildings reports them
            // far-visible.
            return kind == Kind.Unknown || kind == Kind.FarVisible && (far || DistantBuildings.IsFarVisible(data));
        }

        static bool Ready(ZDO data) => Keep(data, false);

        /// <summary>
        /// Compacts the list in place and keeps the order of survivors. Example: keeping items 0, 2
        /// and 3 of 5 copies 2 to 1 and 3 to 2, then removes the last 2 entries. A null list is
        /// ignored.
        /// </summary>
        static void Trim(List<ZDO> objects, bool readiness, bool far = false) {
            if (objects == null) return;
            int count = objects.Count, write = 0;
            for (int read = 0; read < count; read++) {
                ZDO data = objects[read];
                if (readiness ? Ready(data) : Keep(data, far)) {
                    if (write != read) objects[write] = data;
                    write++;
                }
            }
            if (write < count) objects.RemoveRange(write, count - write);
        }

        /// <summary>
        /// Has the same parameters as ZDOMan.FindSectorObjects with the manager first, so it can
        /// stand in for that instance call. The server, or a missing ZNet, gets the untrimmed
        /// lists.
        /// </summary>
        static void FindObjects(ZDOMan manager, Vector2s sector, SimulationDistance distance, List<ZDO> near, List<ZDO> distant) {
            manager.FindSectorObjects(sector, distance, near, distant);
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            Begin(ZNet.instance.GetReferencePosition());
            Trim(near, false);
            // The distant list passes far as true, so far-visible objects found there are kept
            // without asking DistantBuildings.
            Trim(distant, false, true);
        }

        static void FindReadyObjects(ZDOMan manager, Vector2s sector, SimulationDistance distance, List<ZDO> near, List<ZDO> distant) {
            manager.FindSectorObjects(sector, distance, near, distant);
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            Begin(ZNet.instance.GetReferencePosition());
            // Only the near list is trimmed for readiness; the distant list is returned as found.
            Trim(near, true);
        }

        static HashSet<int> wards;
        /// <summary>
        /// Hashes of prefab names that carry a PrivateArea, built once on first use.
        /// </summary>
        static HashSet<int> Wards => wards ?? (wards = new HashSet<int>(
            ZNetScene.instance.m_prefabs.Where(prefab => prefab.GetComponent<PrivateArea>())
            .Select(prefab => prefab.name.GetStableHashCode())));
        const float PlacementReach = 24;
        const float InteriorHeight = 3000;
        /// <summary>
        /// 0.8 of the minimap area radius plus the preload margin.
        /// </summary>
        static float AdventureSearchReach =>
            MinimapController.AreaRadius * 0.8f + PreloadMargin;

        static void FindSurfaceReadyObjects(ZDOMan manager, Vector2s sector, SimulationDistance distance, List<ZDO> near, List<ZDO> distant) {
            FindReadyObjects(manager, sector, distance, near, distant);

            // Leave out interior objects, which sit high above the surface.
            near.RemoveAll(data => data.GetPosition().y > InteriorHeight);
            // adventureCentre is set only while AdventureReach's target methods run, so outside
            // them the search is not narrowed.
            if (adventureCentre is not Vector3 origin) return;

            float reach = AdventureSearchReach;
            HashSet<int> wards = Wards;
            // Beyond the reach, only wards are kept, measured horizontally from the adventure
            // centre.
            near.RemoveAll(data => Utils.DistanceXZ(data.GetPosition(), origin) > reach && !wards.Contains(data.GetPrefab()));
        }

        internal static bool PlacementReady(Vector3 point) {
            // Points above InteriorHeight defer to Valheim's own area readiness check.
            if (point.y > InteriorHeight) return ZNetScene.instance.IsAreaReady(point);

            // Require every zone within reach of the point to be loaded and
            // every nearby object to be instantiated.
            Vector2s zone = ZoneSystem.GetZone(point);
            const float Reach = PlacementReach;
            // Samples the point and eight points offset 24 units in x and z. Example: a point 10
            // units from a zone edge also makes the neighbouring zone across that edge required.
            for (int z = -1; z <= 1; z++)
                for (int x = -1; x <= 1; x++)
                    if (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point + new Vector3(x, 0, z) * Reach)))
                        return false;
            try {
                // The shared PlacementObjects list is emptied in the finally block, so it starts
                // empty on the next call even after an exception.
                FindSurfaceReadyObjects(ZDOMan.instance, zone, new SimulationDistance(1, 0, false), PlacementObjects, null);
                // An object within reach whose prefab is known but which has no instance yet means
                // the area is not ready.
                foreach (ZDO data in PlacementObjects)
                    if (Utils.DistanceXZ(data.GetPosition(), point) <= Reach &&
                        ZNetScene.instance.GetPrefab(data.GetPrefab()) != null && !ZNetScene.instance.HaveInstance(data))
                        return false;
            } finally {
                PlacementObjects.Clear();
            }
            return true;
        }

        /// <summary>
        /// The creation reach uses PlacementReach where the search reach uses PreloadMargin, so it
        /// is 8 units wider.
        /// </summary>
        static float AdventureCreationReach =>
            MinimapController.AreaRadius * 0.8f + PlacementReach;
        static readonly List<ZDO> PlacementObjects = new();
        /// <summary>
        /// Persists across calls. Spawners are added when seen owned in a creation batch and pruned
        /// once they vanish or change owner.
        /// </summary>
        static readonly List<ZDOID> OwnedSpawners = new();
        static readonly List<Vector3> SpawnerPoints = new();
        static readonly List<ZDO> AdventureObjects = new();
        static readonly List<ZDO> OtherObjects = new();

        /// <summary>
        /// Has the parameters of List.Sort with the list first, so it replaces that call. Dedicated
        /// servers, or a missing ZNet, just sort.
        /// </summary>
        static void CreationOrder(List<ZDO> objects, Comparison<ZDO> order) {
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) {
                objects.Sort(order);
                return;
            }

            // Create objects near the spawners this peer owns first, keeping
            // the original order within each group.
            foreach (ZDO data in objects)
                if (BountyArrivalRange.IsSpawner(data) && data.IsOwner() && !OwnedSpawners.Contains(data.m_uid))
                    OwnedSpawners.Add(data.m_uid);

            SpawnerPoints.Clear();
            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = OwnedSpawners.Count - 1; i >= 0; i--) {
                ZDO spawner = ZDOMan.instance.GetZDO(OwnedSpawners[i]);
                if (spawner is null || !spawner.IsOwner()) OwnedSpawners.RemoveAt(i);
                else SpawnerPoints.Add(spawner.GetPosition());
            }

            // With no owned spawner left, the result is the same as the plain sort.
            if (SpawnerPoints.Count == 0) {
                objects.Sort(order);
                return;
            }

            float reach = AdventureCreationReach;
            HashSet<int> wards = Wards;
            foreach (ZDO data in objects) {
                Vector3 position = data.GetPosition();
                bool isWard = wards.Contains(data.GetPrefab());
                bool near = false;
                foreach (Vector3 point in SpawnerPoints)
                    if (isWard ? WithinZones(position, point) :
                        position.y <= InteriorHeight && Utils.DistanceXZ(position, point) <= reach) {
                        near = true;
                        break;
                    }

                (near ? AdventureObjects : OtherObjects).Add(data);
            }

            // Each group is sorted by the original comparison, and the whole near group is placed
            // before the rest.
            AdventureObjects.Sort(order);
            OtherObjects.Sort(order);
            objects.Clear();
            objects.AddRange(AdventureObjects);
            objects.AddRange(OtherObjects);
            // The static buffers are cleared for reuse; the result now lives only in objects.
            AdventureObjects.Clear();
            OtherObjects.Clear();
        }

        static bool WithinZones(Vector3 position, Vector3 point) {
            Vector2s a = ZoneSystem.GetZone(position), b = ZoneSystem.GetZone(point);
            // True when the two zones differ by at most one in each axis, which is the 3 by 3
            // block around the point's zone.
            return Math.Abs(a.x - b.x) <= 1 && Math.Abs(a.y - b.y) <= 1;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
        static class Instances {
            /// <summary>
            /// Redirects the FindSectorObjects call in CreateDestroyObjects to FindObjects, which
            /// takes the manager as its first argument.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Transpilers.CallInstead(
                    instructions, instruction => instruction.Calls(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects))),
                    AccessTools.Method(typeof(WorldLoading), nameof(FindObjects)), 1,
                    "Valheim's instance sector search changed.");
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        static class Readiness {
            /// <summary>
            /// Redirects the sector search in IsAreaReady to FindReadyObjects, which trims only the
            /// near list.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Transpilers.CallInstead(
                    instructions, instruction => instruction.Calls(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects))),
                    AccessTools.Method(typeof(WorldLoading), nameof(FindReadyObjects)), 1,
                    "Valheim's readiness sector search changed.");
        }

        [HarmonyPatch]
        static class AdventureReadiness {
            static MethodBase TargetMethod() => AccessTools.Method(
                typeof(EpicLoot.EpicLoot).Assembly.GetType("EpicLoot.Adventure.AdventureSpawnController", true),
                "TryFindUninstantiatedObject");

            /// <summary>
            /// EpicLoot's search for uninstantiated objects gets the interior filter and the
            /// adventure-centre filter of FindSurfaceReadyObjects.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Transpilers.CallInstead(
                    instructions, instruction => instruction.Calls(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects))),
                    AccessTools.Method(typeof(WorldLoading), nameof(FindSurfaceReadyObjects)), 1,
                    "EpicLoot's adventure area search changed.");
        }

        // While EpicLoot checks an adventure area, remember its centre: the
        // call's position argument, or else the controller's search centre.
        [HarmonyPatch]
        static class AdventureReach {
            static IEnumerable<MethodBase> TargetMethods() {
                Type controller = typeof(EpicLoot.EpicLoot).Assembly.GetType(
                    "EpicLoot.Adventure.AdventureSpawnController", true);
                yield return AccessTools.Method(controller, "IsAreaSettled");
                yield return AccessTools.Method(controller, "IsCandidateZoneReady");
            }

            /// <summary>
            /// Captures the centre before the checked method runs, so searches made inside it see
            /// adventureCentre.
            /// </summary>
            static void Prefix(MonoBehaviour __instance, object[] __args) => adventureCentre =
                __args[0] is Vector3 origin ? origin : SearchCentre(__instance);

            /// <summary>
            /// Clears the centre even when the method throws, so later searches are not narrowed.
            /// </summary>
            static Exception Finalizer(Exception __exception) {
                adventureCentre = null;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
        static class AdventureFirst {
            /// <summary>
            /// Swaps the Sort call in CreateObjectsSorted for CreationOrder, which receives the
            /// list and the comparison.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(AccessTools.Method(typeof(List<ZDO>), nameof(List<ZDO>.Sort), [typeof(Comparison<ZDO>)])),
                    AccessTools.Method(typeof(WorldLoading), nameof(CreationOrder)), 1,
                    "Valheim's instance creation order changed.");
        }
    }

    // Remove only Valheim's world-save warning and completion messages, leaving
    // other messages and the save itself untouched.
    [HarmonyPatch]
    static class WorldSaveMessages {
        [HarmonyPatch(typeof(Game), nameof(Game.UpdateSaving)), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> DropWarning(IEnumerable<CodeInstruction> instructions) =>
            Drop(instructions, "$msg_worldsavewarning ");

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.PrintWorldSaveMessage)), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> DropNotice(IEnumerable<CodeInstruction> instructions) =>
            Drop(instructions, "$msg_worldsaved ( ");

        // Takes the place of the MessageAll call; the instruction keeps its labels.
        static void Skip(MessageHud hud, MessageHud.MessageType type, string text) { }

        /// <summary>
        /// Requires exactly one load of the given text and replaces the first MessageAll call after
        /// it. Anything else throws, so a changed method fails at patch time instead of silencing a
        /// different message.
        /// </summary>
        static IEnumerable<CodeInstruction> Drop(IEnumerable<CodeInstruction> instructions, string text) {
            List<CodeInstruction> output = instructions.ToList();
            MethodInfo messageAll = AccessTools.Method(typeof(MessageHud), nameof(MessageHud.MessageAll));
            int message = output.FindIndex(x => x.Is(OpCodes.Ldstr, text));
            int call = message >= 0 && output.FindLastIndex(x => x.Is(OpCodes.Ldstr, text)) == message ?
                output.FindIndex(message, x => x.Calls(messageAll)) : -1;
            if (call < 0) throw new InvalidOperationException(
                "Valheim's world save messages changed; expected one \"" + text.Trim() + "\" message.");

            // Skip is static and takes the hud as its first parameter, so the stack stays balanced
            // with a plain call.
            output[call].opcode = OpCodes.Call;
            output[call].operand = AccessTools.Method(typeof(WorldSaveMessages), nameof(Skip));
            return output;
        }
    }

    // Keep the player's own PVP choice in the saved player data and restore it
    // after the player object has loaded.
    static class PvpPersistence {
        const string Key = "valheim.epiclootprogressionfix.pvp";

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        static class Save {
            static void Prefix(Player __instance) {
                ZNetView view = GameFields.CharacterView(__instance);
                // Written only while the player has a valid network view, so the value reflects a
                // live player's state.
                if (view && view.IsValid()) __instance.m_customData[Key] = __instance.IsPVPEnabled() ? "1" : "0";
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        static class Load {
            static void Postfix(Player __instance) {
                ZNetView view = GameFields.CharacterView(__instance);
                // A missing key leaves the player's loaded PVP state as it is; only the value "1"
                // turns PVP on.
                if (view && view.IsValid() && __instance.m_customData.TryGetValue(Key, out string enabled))
                    __instance.SetPVP(enabled == "1");
            }
        }

        // Show the local player's current PVP state when the inventory opens.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        static class Inventory {
            static void Prefix(InventoryGui __instance) {
                if (Player.m_localPlayer)
                    __instance.m_pvp.SetIsOnWithoutNotify(Player.m_localPlayer.IsPVPEnabled());
            }
        }
    }

    struct ProtectionBorderVertex {
        internal Vector3 Position;
        internal Color32 Color;
        internal Vector2 Coordinates;
    }
}
