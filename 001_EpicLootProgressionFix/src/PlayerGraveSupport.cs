/*
 * Adds a component to every grave that freezes its rigidbody while the area or the dungeon rooms
 * around its death point load, then releases it. Once released and still, the grave is checked to
 * confirm that a standing player could reach it. Harmony patches attach the component, keep static
 * sets of live dungeon generators and location proxies, skip the game's own position check while
 * the grave is frozen, and carry the spawn impulse across the freeze. FixedUpdate acts only on the
 * owning client and chooses between waiting, relocating and inspecting. The first death point and
 * the last verified supported spot persist in the grave's ZDO, and the supported spot is tried
 * first on later moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Holds a player's grave still until its surroundings have loaded, and moves it to a clear,
/// supported and reachable spot near the death position when it falls below its dungeon or ends
/// up enclosed, embedded or out of reach.
/// </summary>
internal sealed class PlayerGraveSupport : MonoBehaviour
{
    /// <summary>
    /// ZDO key for the first death position, written once by Relocate so later moves still search
    /// around where the player actually died.
    /// </summary>
    internal static readonly int OriginalDeath =
        "valheim.epiclootprogressionfix.grave-death-position".GetStableHashCode();
    /// <summary>
    /// ZDO key for the most recent spot that passed Accessible; FindDestination tries it before any
    /// point around the death position.
    /// </summary>
    internal static readonly int LastSupported =
        "valheim.epiclootprogressionfix.grave-supported-position".GetStableHashCode();
    /// <summary>
    /// Filled and emptied by the Awake and OnDestroy patches below, so FindDungeon only scans
    /// objects that are currently loaded.
    /// </summary>
    private static readonly HashSet<DungeonGenerator> Generators = new();
    private static readonly HashSet<LocationProxy> Locations = new();
    /// <summary>
    /// Private FloatingTerrain fields reached through Harmony so Relocate can clear the pose it
    /// would otherwise keep applying.
    /// </summary>
    private static readonly AccessTools.FieldRef<FloatingTerrain, Heightmap> LastGround =
        AccessTools.FieldRefAccess<FloatingTerrain, Heightmap>("m_lastHeightmap");
    private static readonly AccessTools.FieldRef<FloatingTerrain, float> GroundOffset =
        AccessTools.FieldRefAccess<FloatingTerrain, float>("m_currentOffset");
    private static readonly AccessTools.FieldRef<FloatingTerrain, float> TargetGroundOffset =
        AccessTools.FieldRefAccess<FloatingTerrain, float>("m_targetOffset");
    /// <summary>
    /// Eight horizontal unit vectors at 45 degree steps, used for the rings of standing spots and
    /// destination candidates.
    /// </summary>
    private static readonly Vector3[] Around = Enumerable.Range(0, 8)
        .Select(index => Quaternion.Euler(0f, index * 45f, 0f) * Vector3.forward).ToArray();
    /// <summary>
    /// The six axis directions that Enclosed casts along.
    /// </summary>
    private static readonly Vector3[] Axes = new[]
    {
        Vector3.up, Vector3.down, Vector3.forward, Vector3.back, Vector3.left, Vector3.right,
    };
    private const float Reach = 4.5f;
    private const float PlayerRadius = 0.35f;
    private const float EyeHeight = 1.6f;
    /// <summary>
    /// Cached layer mask; while it is zero the getter recomputes it.
    /// </summary>
    private static int solid;

    /// <summary>
    /// Collects every named layer that collides with the character layer, so queries hit what would
    /// block a player.
    /// </summary>
    internal static int Solid
    {
        get
        {
            if (solid != 0) return solid;
            int character = LayerMask.NameToLayer("character");
            for (int layer = 0; layer < 32; layer++)
            {
                if (!Physics.GetIgnoreLayerCollision(character, layer) &&
                    LayerMask.LayerToName(layer) != "")
                    solid |= 1 << layer;
            }
            return solid;
        }
    }

    /// <summary>
    /// Every grave gets its own support component as soon as it wakes.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), "Awake")]
    private static class Attach
    {
        private static void Postfix(TombStone __instance)
        {
            __instance.gameObject.AddComponent<PlayerGraveSupport>();
        }
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    private static class SpawnHop
    {
        private static void Postfix(TombStone __instance)
        {
            PlayerGraveSupport support = __instance.GetComponent<PlayerGraveSupport>();
            // Only a frozen, non-kinematic body has motion to carry over; otherwise the game's
            // impulse is left alone.
            if (support == null || !support.paused || support.pausedBody == null ||
                support.pausedBody.isKinematic) return;

            // Keep Valheim's spawn impulse for when the grave resumes; until then it stays suspended.
            support.velocity = new Vector3(0f, __instance.m_spawnUpVel, 0f);
            // The impulse now lives in the saved velocity, which Resume applies when the grave is
            // released.
            support.pausedBody.linearVelocity = Vector3.zero;
        }
    }

    [HarmonyPatch(typeof(TombStone), "PositionCheck")]
    private static class PositionCheck
    {
        private static bool Prefix(TombStone __instance)
        {
            PlayerGraveSupport support = __instance.GetComponent<PlayerGraveSupport>();
            // Returning false skips the game's own position check while the grave is frozen, so it
            // cannot move the grave before the surroundings exist.
            return support == null || !support.enabled || !support.paused;
        }
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
    private static class Loaded
    {
        private static void Postfix(DungeonGenerator __instance)
        {
            Generators.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(DungeonGenerator), "OnDestroy")]
    private static class Unloaded
    {
        private static void Prefix(DungeonGenerator __instance)
        {
            Generators.Remove(__instance);
        }
    }

    [HarmonyPatch(typeof(LocationProxy), "Awake")]
    private static class LocationLoaded
    {
        private static void Postfix(LocationProxy __instance)
        {
            Locations.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(LocationProxy), "OnDestroy")]
    private static class LocationUnloaded
    {
        private static void Prefix(LocationProxy __instance)
        {
            Locations.Remove(__instance);
        }
    }

    private ZNetView view;
    private Floating floating;
    private Rigidbody body;
    private Rigidbody pausedBody;
    private Collider shape;
    private Transform dungeon;
    private Bounds bounds;
    private RigidbodyConstraints constraints;
    private bool gravity;
    private bool paused;
    private bool ready;
    private bool owner;
    /// <summary>
    /// Positive infinity means no spot has been verified yet, so the distance test in Inspect
    /// cannot match it.
    /// </summary>
    private Vector3 verified = Vector3.positiveInfinity;
    private Vector3 velocity;
    private Vector3 angularVelocity;
    private string waiting;
    private string failure;
    /// <summary>
    /// A value of -1 means the grave is not currently at rest.
    /// </summary>
    private float restingSince = -1f;
    private float nextLookup;
    private float nextCheck;
    private float nextSearch;
    private float verifiedAt;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        floating = GetComponent<Floating>();

        RefreshBody();
        // Only the owner simulates the body, so only the owner freezes it on spawn.
        if (view && view.IsValid() && view.IsOwner() && body)
            Pause("its surroundings are still loading");
    }

    private void OnDisable()
    {
        Resume();
    }

    private void Pause(string reason)
    {
        // Body state is saved only on the first pause, so repeated calls with new reasons never
        // overwrite the real constraints and velocities with the frozen ones.
        if (!paused)
        {
            pausedBody = body;
            constraints = body.constraints;
            gravity = body.useGravity;
            velocity = body.linearVelocity;
            angularVelocity = body.angularVelocity;
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            const RigidbodyConstraints lockAll =
                RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY |
                RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX |
                RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
            // Freezing every axis plus disabling gravity holds the grave exactly where it is.
            body.constraints = lockAll;
            body.useGravity = false;
            paused = true;
        }

        // The log line is written only when the reason changes, so a grave waiting for many frames
        // logs once.
        if (waiting != reason)
        {
            waiting = reason;
            ZLog.Log($"Player grave {view.GetZDO().m_uid} waiting: {reason}");
        }
    }

    private void Resume(bool clearMotion = false)
    {
        // Restores onto the body that was actually frozen, even if body has since been replaced by
        // RefreshBody.
        if (paused && pausedBody)
        {
            pausedBody.constraints = constraints;
            pausedBody.useGravity = gravity;
            if (!pausedBody.isKinematic)
            {
                // Relocate passes clearMotion so the grave does not carry its old fall onto the
                // new spot.
                pausedBody.linearVelocity = clearMotion ? Vector3.zero : velocity;
                pausedBody.angularVelocity = clearMotion ? Vector3.zero : angularVelocity;
            }
        }
        pausedBody = null;
        paused = false;
        waiting = null;
    }

    private void RefreshBody()
    {
        // FloatingTerrain's body is preferred, and the grave's own Rigidbody is the fallback.
        Rigidbody refreshed = FloatingTerrain.GetBody(gameObject);
        if (!refreshed) refreshed = GetComponent<Rigidbody>();
        // Nothing changes while the same body and an enabled collider are still present.
        if (refreshed == body && shape && shape.enabled) return;

        bool wasPaused = paused;
        RigidbodyConstraints savedConstraints = constraints;
        bool savedGravity = gravity;
        Vector3 savedVelocity = velocity;
        Vector3 savedAngular = angularVelocity;
        // The old body is unfrozen before the switch; the saved state is then applied to the new
        // body below, which leaves it unfrozen until a later FixedUpdate pauses again.
        Resume();
        body = refreshed;
        // A new body must pass the loading checks again.
        ready = false;
        // The first enabled solid collider on the body supplies the size used by Center, Resting
        // and Accessible.
        shape = body ? body.GetComponentsInChildren<Collider>()
            .FirstOrDefault(collider => collider.enabled && !collider.isTrigger &&
                                        collider.attachedRigidbody == body) : null;
        if (wasPaused && body)
        {
            body.constraints = savedConstraints;
            body.useGravity = savedGravity;
            if (!body.isKinematic)
            {
                body.linearVelocity = savedVelocity;
                body.angularVelocity = savedAngular;
            }
        }
    }

    private bool FindDungeon(Vector3 death)
    {
        // A cached dungeon is reused while the death point is still inside its bounds.
        if (dungeon && bounds.Contains(death)) return true;
        dungeon = null;
        if (Time.realtimeSinceStartup < nextLookup) return false;
        // Scans run at most every half second of real time, so an unloaded dungeon does not cost a
        // full scan on every physics step.
        nextLookup = Time.realtimeSinceStartup + .5f;

        foreach (DungeonGenerator generator in Generators)
        {
            if (!generator || !generator.gameObject.activeInHierarchy) continue;
            // Generators more than 500 units away vertically or 256 horizontally are skipped.
            if (Mathf.Abs(generator.transform.position.y - death.y) > 500f) continue;
            if (Utils.DistanceXZ(generator.transform.position, death) > 256f) continue;
            Room[] rooms = generator.GetComponentsInChildren<Room>();
            if (rooms.Length == 0) continue;

            Bounds candidate = new(rooms[0].transform.position, Vector3.zero);
            foreach (Room room in rooms)
            {
                // Each room's bounds come from the eight corners of its m_size box in world space,
                // so rotated rooms are covered.
                Vector3 half = (Vector3)room.m_size * .5f;
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                            candidate.Encapsulate(room.transform.TransformPoint(
                                Vector3.Scale(half, new Vector3(x, y, z))));
            }
            // Expand grows the size by 4, which adds 2 units on each side as tolerance.
            candidate.Expand(4f);
            if (!candidate.Contains(death)) continue;
            dungeon = generator.transform;
            bounds = candidate;
            return true;
        }

        foreach (LocationProxy proxy in Locations)
        {
            if (!proxy || Utils.DistanceXZ(proxy.transform.position, death) > 256f) continue;
            bool found = false;
            Bounds candidate = new();
            foreach (Collider collider in proxy.GetComponentsInChildren<Collider>())
            {
                // Only solid colliders whose centre is above 3000 count toward a location's
                // bounds, so its surface parts are ignored.
                if (!collider.enabled || collider.isTrigger || collider.bounds.center.y <= 3000f) continue;
                if (!found)
                {
                    candidate = collider.bounds;
                    found = true;
                }
                else candidate.Encapsulate(collider.bounds);
            }
            if (!found)
                continue;

            candidate.Expand(4f);
            if (!candidate.Contains(death)) continue;
            dungeon = proxy.transform;
            bounds = candidate;
            return true;
        }

        return false;
    }

    private bool Foreign(Collider collider)
    {
        // Counts only static or kinematic solids that are not part of the grave, a character or a
        // dropped item, so moving loot or players never make a spot look blocked.
        if (collider.isTrigger) return false;
        if (collider.transform.IsChildOf(transform)) return false;
        if (collider.attachedRigidbody == body) return false;
        if (collider.attachedRigidbody && !collider.attachedRigidbody.isKinematic) return false;
        return !collider.GetComponentInParent<Character>() && !collider.GetComponentInParent<ItemDrop>();
    }

    private bool Belongs(Collider collider)
    {
        // While a dungeon is known, only its own geometry counts as floor.
        return !dungeon || collider.transform.IsChildOf(dungeon);
    }

    private bool Floor(Vector3 from, float drop, out RaycastHit floor)
    {
        floor = new RaycastHit();
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, drop, Solid,
                     QueryTriggerInteraction.Ignore))
        {
            // Keeps the nearest hit on a surface with normal.y of at least 0.6 (about 53 degrees
            // of slope or less) that counts as foreign and belongs to the dungeon.
            if (hit.normal.y < .6f || hit.distance >= best || !Foreign(hit.collider) || !Belongs(hit.collider))
                continue;
            floor = hit;
            best = hit.distance;
        }
        return best < float.MaxValue;
    }

    private bool Enclosed(Vector3 point)
    {
        bool settings = Physics.queriesHitBackfaces;
        // Backface hits are needed to tell that a ray started inside a mesh; the previous setting
        // is restored in finally.
        Physics.queriesHitBackfaces = true;
        try
        {
            int enclosed = 0;
            foreach (Vector3 direction in Axes)
            {
                RaycastHit nearest = new();
                float best = float.MaxValue;
                foreach (RaycastHit hit in Physics.RaycastAll(point, direction, 30f, Solid,
                             QueryTriggerInteraction.Ignore))
                {
                    if (hit.distance >= best || !Foreign(hit.collider)) continue;
                    nearest = hit;
                    best = hit.distance;
                }
                // The ray counts as enclosed when the nearest foreign surface faces away from the
                // point, meaning it hit the inside of a backface.
                if (best < float.MaxValue && Vector3.Dot(nearest.normal, direction) > 0f) enclosed++;
            }
            // Five of six directions must be closed, so a single open side is enough for the point
            // to count as free.
            return enclosed >= 5;
        }
        finally
        {
            Physics.queriesHitBackfaces = settings;
        }
    }

    private Vector3 Center(Vector3 position)
    {
        // The grave's collider centre is offset from its body position, and this offset is carried
        // over to the candidate position.
        return position + (shape.bounds.center - body.position);
    }

    private bool Accessible(Vector3 position)
    {
        Vector3 center = Center(position);
        // The grave must neither overlap solid geometry nor sit inside it.
        if (Physics.OverlapSphere(center, .1f, Solid, QueryTriggerInteraction.Ignore).Any(Foreign) ||
            Enclosed(center)) return false;

        float floorY = center.y - shape.bounds.extents.y;
        Vector3[] targets =
        {
            center,
            center + Vector3.up * Mathf.Max(0f, shape.bounds.extents.y - .1f),
        };
        // The first ring starts just beyond the grave's footprint plus a player's radius; with
        // extents of 0.5 it is at 1.1, and the loop then tries 2.1, 3.1 and 4.1.
        float first = Mathf.Max(shape.bounds.extents.x, shape.bounds.extents.z) + PlayerRadius + .25f;

        for (float distance = first; distance < first + 3.5f; distance++)
        {
            foreach (Vector3 direction in Around)
            {
                Vector3 feet = new Vector3(center.x, floorY, center.z) + direction * distance;
                // The probe starts 2.6 above the grave's floor level and falls 4.1, so it accepts
                // floors from 2.6 above down to 1.5 below that level.
                if (!Floor(feet + Vector3.up * 2.6f, 4.1f, out RaycastHit hit)) continue;
                // Floors more than 1 unit above the grave's bottom are rejected.
                if (hit.point.y > floorY + 1f) continue;

                // The button is pressed at the standing player's eye. The body's outline and
                // collider are irrelevant; what must exist is a clear path and body space above a
                // verified walkable floor.
                Vector3 bottom = hit.point + Vector3.up * .45f;
                // The capsule spans 0.45 to 1.7 above the floor at player radius, which is the
                // space a standing body needs.
                Vector3 top = hit.point + Vector3.up * 1.7f;
                if (Physics.OverlapCapsule(bottom, top, PlayerRadius, Solid,
                        QueryTriggerInteraction.Ignore).Any(Foreign))
                    continue;

                Vector3 eye = hit.point + Vector3.up * EyeHeight;
                if (Enclosed(eye)) continue;
                // The grave is reachable if its centre or upper point lies within Reach of the eye
                // with no foreign solid along the line.
                if (targets.Any(target =>
                {
                    if (Vector3.Distance(eye, target) > Reach) return false;
                    float distance = Vector3.Distance(eye, target);
                    return !Physics.RaycastAll(eye, target - eye, distance, Solid,
                            QueryTriggerInteraction.Ignore)
                        .Any(hit => Foreign(hit.collider));
                })) return true;
            }
        }
        return false;
    }

    private bool Resting(Vector3 near, float level, out Vector3 position)
    {
        position = new Vector3();
        Vector3 above = new Vector3(near.x, level + 1.5f, near.z);
        // The floor must lie between 2.5 below and 1.5 above level, because the probe starts at
        // level + 1.5 and falls 4.
        if (!Floor(above, 4f, out RaycastHit hit) || hit.point.y < level - 2.5f)
            return false;

        // The offset from collider bottom to body position puts the collider's bottom 0.05 above
        // the floor.
        float offset = body.position.y - shape.bounds.min.y;
        position = new Vector3(near.x, hit.point.y + offset + .05f, near.z);
        return true;
    }

    private bool FindDestination(Vector3 death, out Vector3 destination)
    {
        destination = new Vector3();
        // Floors are searched around 0.7 below the death point.
        float level = death.y - .7f;
        List<Vector3> candidates = new();
        Vector3 supported = view.GetZDO().GetVec3(LastSupported, Vector3.positiveInfinity);
        // The last supported spot goes first when one exists.
        if (!float.IsInfinity(supported.x)) candidates.Add(supported);
        candidates.Add(death);
        // Rings at 1, 2, 3, Reach and 6 units around the death point, eight points each, give up
        // to 42 candidates in total.
        foreach (float distance in new[] { 1f, 2f, 3f, Reach, 6f })
            foreach (Vector3 direction in Around)
                candidates.Add(death + direction * distance);

        foreach (Vector3 near in candidates)
        {
            // The supported spot is measured from its own height, because it may sit on a
            // different floor from the death point.
            float minimum = near == supported ? near.y - .7f : level;
            if (!Resting(near, minimum, out Vector3 resting) || !Accessible(resting)) continue;
            destination = resting;
            return true;
        }
        return false;
    }

    private void Relocate(ZDO data, Vector3 destination, string reason)
    {
        Vector3 previous = body.position;
        // The freeze has to be lifted before moving, or the frozen position constraints would keep
        // the body in place.
        Resume(clearMotion: true);
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;

        // Clear transient floating-terrain state so it does not hold the grave in its previous pose.
        FloatingTerrain terrain = GetComponent<FloatingTerrain>();
        // Cleared only while FloatingTerrain uses its dummy body.
        if (terrain && terrain.m_dummyBody)
        {
            LastGround(terrain) = null;
            GroundOffset(terrain) = 0f;
            TargetGroundOffset(terrain) = 0f;
        }

        transform.position = destination;
        body.position = destination;
        data.SetPosition(destination);
        // Synced velocities are zeroed so other clients do not resume the old motion.
        data.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
        data.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
        data.Set(ZDOVars.s_velHash, Vector3.zero);
        // The first death point is recorded only once, taken from the spawn point or, if none is
        // stored, from the grave's position before the move.
        if (float.IsInfinity(data.GetVec3(OriginalDeath, Vector3.positiveInfinity).x))
            data.Set(OriginalDeath, data.GetVec3(ZDOVars.s_spawnPoint, previous));
        // The spawn point is moved too, so code reading it sees the new spot.
        data.Set(ZDOVars.s_spawnPoint, destination);
        data.Set(LastSupported, destination);
        verified = destination;
        verifiedAt = Time.time;
        // Physics state is updated immediately so the Floor query that follows uses the new
        // position.
        Physics.SyncTransforms();
        ZLog.Log(
            $"Recovered player grave {data.m_uid} from {previous} to {destination}: {reason}.");
    }

    private void FixedUpdate()
    {
        RefreshBody();
        if (!view || !view.IsValid() || !body || body.isKinematic)
        {
            Resume();
            return;
        }
        // Non-owners never hold the body; losing ownership is noted so regaining it forces the
        // loading checks again.
        if (!view.IsOwner())
        {
            owner = false;
            Resume();
            return;
        }
        if (!owner)
        {
            owner = true;
            ready = false;
        }

        ZDO data = view.GetZDO();
        // The recorded first death point is preferred over the spawn point, which Relocate
        // overwrites.
        Vector3 death = data.GetVec3(OriginalDeath,
            data.GetVec3(ZDOVars.s_spawnPoint, Vector3.positiveInfinity));
        bool valid = !float.IsInfinity(death.y) && !float.IsNaN(death.y);

        // A death point above 3000 is handled as a death inside a dungeon and waits for its zone
        // and rooms to be found.
        if (valid && death.y > 3000f)
        {
            if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(death) ||
                !FindDungeon(death))
            {
                Pause("dungeon rooms are not loaded");
                return;
            }
            // Below the room bounds means the grave fell through the dungeon floor.
            if (transform.position.y < bounds.min.y)
            {
                if (!FindDestination(death, out Vector3 destination))
                {
                    Pause("the death position has no clear supporting floor");
                    return;
                }
                Relocate(data, destination, "it fell below its dungeon");
            }
            // The floor probe starts 1 above the grave and reaches at least to the bottom of the
            // bounds; at y 5010 with a bounds minimum of 5000 it falls 11 units.
            if (!Floor(transform.position + Vector3.up,
                    Mathf.Max(2f, transform.position.y + 1f - bounds.min.y), out _))
            {
                Pause("the current dungeon floor is unavailable");
                return;
            }
            ready = true;
        }
        else
        {
            dungeon = null;
            // A grave up at dungeon height with no readable death point is held, since nothing can
            // place it.
            if (!valid && transform.position.y > 3000f)
            {
                Pause("saved death position is unavailable");
                return;
            }
            // Outside dungeons the area is checked once; after that ready stays set until the body
            // or ownership changes.
            if (!ready)
            {
                if (!ZoneSystem.instance ||
                    !ZoneSystem.instance.IsZoneLoaded(transform.position) ||
                    !ZNetScene.instance.IsAreaReady(transform.position))
                {
                    Pause("the surrounding area is still loading");
                    return;
                }
                ready = true;
            }
        }

        // Every path that reaches this point has confirmed the surroundings, so the grave is
        // released.
        Resume();
        if (!valid) return;
        Inspect(data, death);
    }

    private void Inspect(ZDO data, Vector3 death)
    {
        // A squared speed of 0.04 corresponds to 0.2 units per second; any motion above that
        // restarts the rest timer.
        if (body.linearVelocity.sqrMagnitude > .04f ||
            body.angularVelocity.sqrMagnitude > .04f)
        {
            restingSince = -1f;
            return;
        }
        if (restingSince < 0f) restingSince = Time.time;
        // The grave must rest for a full second, and checks run at most once per second.
        if (Time.time - restingSince < 1f || Time.time < nextCheck) return;
        nextCheck = Time.time + 1f;
        // A spot verified within 0.3 units in the last 30 seconds is not checked again.
        if (Vector3.Distance(verified, body.position) < .3f && Time.time - verifiedAt < 30f) return;
        if ((floating && floating.BeenFloating()) || data.GetBool(ZDOVars.s_inWater))
            return;

        if (Physics.Raycast(shape.bounds.center, Vector3.down, out RaycastHit floor,
                shape.bounds.extents.y + .5f, Solid, QueryTriggerInteraction.Ignore))
        {
            // A floating floor, raft or ship is a valid surface. FloatingTerrain itself can be
            // a kinematic dummy, so deliberately do not treat every kinematic body as ground.
            if ((floor.collider.attachedRigidbody && !floor.collider.attachedRigidbody.isKinematic) ||
                floor.collider.GetComponentInParent<Ship>())
                return;
        }

        // On success the spot is stored; LastSupported is written only after a move of more than
        // 0.5, which keeps ZDO writes rare.
        if (Accessible(body.position))
        {
            verified = body.position;
            verifiedAt = Time.time;
            failure = null;
            Vector3 previous = data.GetVec3(LastSupported, Vector3.positiveInfinity);
            if (float.IsInfinity(previous.x) || Vector3.Distance(previous, verified) > .5f)
                data.Set(LastSupported, verified);
            return;
        }

        // Failed checks back off to every 5 seconds, and destination searches run at most every 30
        // seconds.
        nextCheck = Time.time + 5f;
        if (Time.time < nextSearch) return;
        nextSearch = Time.time + 30f;
        if (FindDestination(death, out Vector3 destination))
        {
            Relocate(data, destination, "it was enclosed, embedded or out of reach");
            return;
        }

        string reason = "it is enclosed, embedded or out of reach and no verified spot near its death position is free";
        // The warning is logged once per distinct failure, not on every search.
        if (failure == reason) return;
        failure = reason;
        ZLog.LogWarning(
            $"Player grave {data.m_uid} at {body.position} needs recovery: {reason}; it and its items stay in place.");
    }
}
